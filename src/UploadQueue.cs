/*
 * Uploads pending photo jobs for the session owner, one sync at a time. Each job gets its album,
 * then uploads originals and the composition, saving job state after each step so an interrupted
 * run resumes. A 410 Gone blocks the job; other errors are recorded and rethrown.
 */
namespace LedMirror;
public sealed class UploadQueue{readonly SemaphoreSlim gate=new(1,1);
 public async Task<int> Sync(CloudClient api){if(!await gate.WaitAsync(0))return 0;int completed=0;try{
   foreach(var(dir,job)in Store.Jobs(api.Session.Owner)){try{
    var album=await api.Request(HttpMethod.Post,"/api/device/albums",new System.Text.Json.Nodes.JsonObject{["clientId"]=job.EventId,["name"]=job.EventName,["kind"]="booth"});
    string albumPath=JsonModel.Text(album,"albumPath");if(ShareLinks.Url(albumPath)!=null)job.AlbumPath=albumPath;Store.SaveJob(dir,job);
    foreach(string file in job.Originals.Concat(new[]{job.Composition}))if(!job.Uploaded.Contains(file)){
      string? photoPath=await api.Upload(JsonModel.Text(album,"id"),Store.SafeFile(dir,file),file,file==job.Composition?"composition":"photo");
      if(file==job.Composition&&photoPath!=null)job.PhotoPath=photoPath;
      // Saving right after each file lets a later Sync skip files already sent.
      job.Uploaded.Add(file);Store.SaveJob(dir,job);}
    job.Complete=true;job.LastError=null;Store.SaveJob(dir,job);completed++;
   }catch(ApiException error)when(error.Status==System.Net.HttpStatusCode.Gone){job.Blocked=true;job.LastError=error.Message;Store.SaveJob(dir,job);}
    catch(Exception error){job.LastError=error.Message;Store.SaveJob(dir,job);throw;}
  }
 }finally{gate.Release();}return completed;}
}
