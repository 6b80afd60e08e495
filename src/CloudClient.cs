/*
 * Talks to the configured site over HTTP with a bearer token: the static Login obtains a
 * 64-character lowercase hex token, then an instance sends device-scoped requests, pages through
 * events, fetches and uploads frame assets keyed by SHA-256, and posts photos. Every response
 * passes through Read, which parses JSON and turns non-success statuses into an ApiException
 * carrying the status code. Downloaded assets are cached under the owner's folder and reused while
 * their hash still matches.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
namespace LedMirror;
public sealed class ApiException: Exception{public ApiException(string message,HttpStatusCode status):base(message){Status=status;}public HttpStatusCode Status{get;}}
public sealed class CloudClient: IDisposable{
 /// <summary>
 /// The base address comes from LEDMIRROR_SITE when that variable is set and non-empty, otherwise
 /// from the built-in default; Login also builds absolute URLs from it.
 /// </summary>
 public static readonly string Site=Environment.GetEnvironmentVariable("LEDMIRROR_SITE") is { Length:>0 } site?site:"https://ralnorio.com.br";readonly HttpClient http;
 /// <summary>
 /// The default handler does not follow redirects, so a 3xx reaches Read as a non-success status; a
 /// caller-supplied handler replaces that setting.
 /// </summary>
 public LoginSession Session{get;}public CloudClient(LoginSession session,HttpMessageHandler?handler=null){Session=session;http=new HttpClient(handler??new HttpClientHandler{AllowAutoRedirect=false}){BaseAddress=new Uri(Site),Timeout=TimeSpan.FromSeconds(60)};http.DefaultRequestHeaders.Authorization=new AuthenticationHeaderValue("Bearer",session.Token);http.DefaultRequestHeaders.UserAgent.ParseAdd("BrinoTia/0.1.1 Windows");}
 /// <summary>
 /// An empty or non-JSON body leaves json null; on success that yields an empty JsonObject instead
 /// of failing.
 /// </summary>
 static async Task<JsonNode> Read(HttpResponseMessage response){string text=await response.Content.ReadAsStringAsync();JsonNode?json=null;try{json=JsonNode.Parse(text);}catch{}
  // The server's "error" text becomes the message when present and non-empty, otherwise a generic
  // one with the numeric status, for example 503.
  if(!response.IsSuccessStatusCode){string? message=json==null?null:JsonModel.Text(json,"error");throw new ApiException(message is { Length:>0 }?message:$"Servidor indisponível ({(int)response.StatusCode}).",response.StatusCode);}return json??new JsonObject();}
 /// <summary>
 /// Login uses its own client with no bearer header and tries the "windows" client id, then "ios";
 /// expected keeps the user id from the first attempt.
 /// </summary>
 public static async Task<LoginSession> Login(string email,string password,HttpMessageHandler?handler=null){using var http=new HttpClient(handler??new HttpClientHandler{AllowAutoRedirect=false}){Timeout=TimeSpan.FromSeconds(45)};string? expected=null;
  foreach(string client in new[]{"windows","ios"}){var body=new JsonObject{["email"]=email,["password"]=password,["client"]=client,["deviceId"]=Store.DeviceId,["deviceName"]="Espelho · "+Environment.MachineName};
   using var response=await http.PostAsync($"{Site}/api/auth/login",JsonContent(body));var data=await Read(response);string token=JsonModel.Text(data,"token"),userId=JsonModel.Text(data["user"],"id");
   // The user id must be a GUID and, on the second attempt, equal the first one, so the retry
   // cannot land on another account.
   if(!Guid.TryParse(userId,out _)||expected!=null&&userId!=expected)throw new IOException("Não foi possível confirmar a conta. Entre novamente.");
   // Only exactly 64 lowercase hex digits are accepted; an uppercase letter fails the check.
   if(token.Length==64&&token.All(c=>(c is >= '0' and <= '9')||(c is >= 'a' and <= 'f')))return new LoginSession(userId,JsonModel.Text(data["user"],"email"),token);
   // A retry happens only when the "windows" attempt returns an empty token; any other rejected
   // token aborts.
   if(client!="windows"||token.Length!=0)throw new IOException("Não foi possível abrir a sessão nativa.");expected=userId;
   // The session opened by the first attempt is logged out before retrying; reading the result
   // makes a failed logout throw and stop the loop.
   using var request=new HttpRequestMessage(HttpMethod.Post,$"{Site}/api/auth/logout"){Content=JsonContent(new JsonObject())};request.Headers.Add("Origin",Site);using var cleanup=await http.SendAsync(request);await Read(cleanup);
  }throw new IOException("Não foi possível abrir a sessão nativa.");}
 static StringContent JsonContent(JsonNode value)=>new(value.ToJsonString(),Encoding.UTF8,"application/json");
 /// <summary>
 /// Only paths under /api/device/ and the logout route may pass; the ordinal prefix check is
 /// case-sensitive.
 /// </summary>
 public async Task<JsonNode> Request(HttpMethod method,string path,JsonNode? body=null){if(!path.StartsWith("/api/device/",StringComparison.Ordinal)&&path!="/api/auth/logout")throw new InvalidOperationException("Rota não permitida.");using var request=new HttpRequestMessage(method,path);if(body!=null)request.Content=JsonContent(body);using var response=await http.SendAsync(request);return await Read(response);}
 /// <summary>
 /// seen holds every cursor received, so a server repeating one raises an error instead of looping
 /// forever.
 /// </summary>
 public async Task<List<EventRecord>> Events(){var records=new List<EventRecord>();string cursor="";HashSet<string> seen=new();
  // Deleted items and events whose kind is not "Totem fotográfico" are skipped.
  while(true){var body=await Request(HttpMethod.Get,"/api/device/events?pagination=1"+(cursor.Length>0?"&after="+Uri.EscapeDataString(cursor):""));foreach(var item in body["events"]!.AsArray()!){if(item?["deleted"]?.GetValue<bool>()==true)continue;if(item?["event"] is JsonNode eventNode&&JsonModel.Text(eventNode,"kind")=="Totem fotográfico")records.Add(EventRecord.Parse(item!.AsObject()));}
   // Paging ends when hasMore is missing or false; otherwise a new non-empty nextCursor is
   // required.
   if(body["hasMore"]?.GetValue<bool>()!=true)break;cursor=JsonModel.Text(body,"nextCursor");if(cursor.Length==0||!seen.Add(cursor))throw new IOException("Paginação inválida. Tente novamente.");
  }return records;}
 public Task Activate()=>Request(HttpMethod.Post,"/api/device/subscription/activate",new JsonObject{["deviceId"]=Store.DeviceId,["name"]="Espelho · "+Environment.MachineName});
 /// <summary>
 /// The hash becomes a file name and URL segment, so it must be exactly 64 hex characters.
 /// </summary>
 public async Task<string> Asset(JsonObject asset){string sha=JsonModel.Text(asset,"sha256");if(sha.Length!=64||sha.Any(c=>!Uri.IsHexDigit(c)))throw new IOException("Moldura inválida.");
  string file=Path.Combine(Store.OwnerRoot(Session.Owner),"assets",sha);
  if(File.Exists(file)&&Store.Sha(await File.ReadAllBytesAsync(file))==sha)return file;
  using var response=await http.GetAsync($"/api/device/event-assets/{sha}");if(!response.IsSuccessStatusCode){await Read(response);throw new IOException("Moldura indisponível.");}
  // Both the declared size and the hash must match before the file is written through
  // Store.Atomic.
  byte[] bytes=await response.Content.ReadAsByteArrayAsync();if(bytes.Length!=(long)JsonModel.Number(asset,"bytes")||Store.Sha(bytes)!=sha)throw new IOException("Moldura incompleta. Tente novamente.");Store.Atomic(file,bytes);return file;}
 /// <summary>
 /// The asset is stored under its content hash with a 64 MiB limit; the returned object carries the
 /// sha256 and bytes fields that Asset later checks.
 /// </summary>
 public async Task<JsonObject> UploadAsset(string path,string localFile,string mime){byte[] bytes=await File.ReadAllBytesAsync(localFile);string sha=Store.Sha(bytes);if(bytes.Length>67_108_864)throw new IOException("A moldura deve ter até 64 MB.");using var req=new HttpRequestMessage(HttpMethod.Put,"/api/device/event-assets/"+sha){Content=new ByteArrayContent(bytes)};req.Content.Headers.ContentType=new MediaTypeHeaderValue(mime);using var response=await http.SendAsync(req);await Read(response);return new JsonObject{["path"]=path,["sha256"]=sha,["bytes"]=bytes.Length,["contentType"]=mime};}
 /// <summary>
 /// DeepClone is needed because a JsonNode can belong to only one parent; baseRevision sends the
 /// record's revision with the update.
 /// </summary>
 public async Task<EventRecord> Save(EventRecord record){return EventRecord.Parse((await Request(HttpMethod.Put,"/api/device/events/"+record.Id,new JsonObject{["baseRevision"]=record.Revision,["event"]=record.Event.DeepClone(),["assets"]=record.Assets.DeepClone()})).AsObject());}
 /// <summary>
 /// Photos over 15 MiB are rejected before sending and stay on disk; photoPath is returned only
 /// when ShareLinks.Url accepts it, else null.
 /// </summary>
 public async Task<string?> Upload(string album,string path,string key,string kind){using var stream=File.OpenRead(path);if(stream.Length>15_728_640)throw new IOException("A foto ultrapassou 15 MB e permanece salva no computador.");using var req=new HttpRequestMessage(HttpMethod.Post,$"/api/device/albums/{Uri.EscapeDataString(album)}/photos"){Content=new StreamContent(stream)};req.Content.Headers.ContentType=new MediaTypeHeaderValue("image/jpeg");req.Headers.Add("x-photo-key",key);req.Headers.Add("x-photo-kind",kind);using var response=await http.SendAsync(req);string photoPath=JsonModel.Text(await Read(response),"photoPath");return ShareLinks.Url(photoPath)==null?null:photoPath;}
 public void Dispose()=>http.Dispose();}
