/*
 * Turns a layout's JSON (paper size in pixels, slots as fractions, an optional layer order) into
 * print images. Compose creates the paper bitmap and draws the background and each slot's photo in
 * layer order through Fill, placing slots with SlotRect. SlotAspect and Cover let a caller crop a
 * photo to a slot's shape beforehand, and Jpeg encodes the finished image under a size cap.
 */
using System.Text.Json.Nodes;

namespace LedMirror;

public static class Rendering
{
    /// <summary>
    /// x and y are fractions of paper width and height, but size and height both scale by width, so
    /// a slot with size 0.5 and no height on 1200×1800 is 600×600.
    /// </summary>
    public static RectangleF SlotRect(JsonNode slot, float w, float h)
    {
        float left = (float)JsonModel.Number(slot, "x", 0) * w, top = (float)JsonModel.Number(slot, "y", 0) * h;
        return new RectangleF(left, top, (float)JsonModel.Number(slot, "size", 0.8) * w, (float)JsonModel.Number(slot, "height", JsonModel.Number(slot, "size", 0.8)) * w);
    }

    /// <summary>
    /// Uses the larger ratio so the image covers the whole rect, centred with the overflow clipped;
    /// 400×300 into 200×200 scales by 0.667 to 267×200, shifted about 33 left. Save and Restore put
    /// the caller's clip back.
    /// </summary>
    public static void Fill(Graphics g, Image image, RectangleF rect)
    {
        var state = g.Save(); g.SetClip(rect);
        float scale = Math.Max(rect.Width / image.Width, rect.Height / image.Height), drawWidth = image.Width * scale, drawHeight = image.Height * scale;
        g.DrawImage(image, rect.X + (rect.Width - drawWidth) / 2, rect.Y + (rect.Height - drawHeight) / 2, drawWidth, drawHeight);
        g.Restore(state);
    }

    /// <summary>
    /// An out-of-range index or an empty rect gives 16:9; other ratios are clamped to 0.3–3.5.
    /// </summary>
    public static float SlotAspect(JsonObject layout, int index)
    {
        var slots = layout["slots"]!.AsArray();
        if (index < 0 || index >= slots.Count) return 16F / 9F;
        var rect = SlotRect(slots[index]!, (float)JsonModel.Number(layout["paper"], "widthPixels", 1200), (float)JsonModel.Number(layout["paper"], "heightPixels", 1800));
        return rect.Width <= 0 || rect.Height <= 0 ? 16F / 9F : Math.Clamp(rect.Width / rect.Height, 0.3F, 3.5F);
    }

    /// <summary>
    /// Crops the centre to the aspect, then shrinks without upscaling so the longer side is at most
    /// maxSide (minimum 16); 4000×3000 at aspect 1 with maxSide 1500 becomes 3000×3000, then
    /// 1500×1500.
    /// </summary>
    public static Bitmap Cover(Image input, float aspect, int maxSide)
    {
        float sourceWidth = input.Width, sourceHeight = input.Height;
        if (sourceWidth / sourceHeight > aspect) sourceWidth = sourceHeight * aspect; else sourceHeight = sourceWidth / aspect;
        float scale = Math.Min(1F, Math.Max(16, maxSide) / Math.Max(sourceWidth, sourceHeight));
        var result = new Bitmap(Math.Max(1, (int)(sourceWidth * scale)), Math.Max(1, (int)(sourceHeight * scale)), System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        using var g = Graphics.FromImage(result);
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
        g.DrawImage(input, new RectangleF(0, 0, result.Width, result.Height), new RectangleF((input.Width - sourceWidth) / 2, (input.Height - sourceHeight) / 2, sourceWidth, sourceHeight), GraphicsUnit.Pixel);
        return result;
    }

    public static Bitmap Compose(JsonObject layout, Image? background, IReadOnlyList<Bitmap> photos, bool placeholders = false, int maxSide = 6000)
    {
        int width = (int)JsonModel.Number(layout["paper"], "widthPixels", 1200), height = (int)JsonModel.Number(layout["paper"], "heightPixels", 1800);
        // Each side must be 300–6000 pixels, with at most 24 million pixels in total.
        if (width < 300 || height < 300 || width > 6000 || height > 6000 || (long)width * height > 24000000)
            throw new IOException("Dimensões de papel inválidas.");
        // Slot rects are computed from the reduced size, so positions keep their proportions.
        float ratio = Math.Min(1F, (float)maxSide / Math.Max(width, height)); width = (int)(width * ratio); height = (int)(height * ratio);
        var result = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format24bppRgb); result.SetResolution(300, 300);
        using var g = Graphics.FromImage(result); g.Clear(Color.White); g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic; g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
        var slots = layout["slots"]!.AsArray();
        var slotKeys = slots.Select(s => "photo:" + JsonModel.Text(s, "id").ToLowerInvariant()).ToList();
        var allLayers = new List<string> { "background" }; allLayers.AddRange(slotKeys);
        var order = layout["layerOrder"] as JsonArray;
        // Names in layerOrder come first in that order, unknown ones are dropped, and omitted
        // layers follow in default order; with slots a and b, [photo:b, background] gives photo:b,
        // background, photo:a.
        var sequence = order is null ? allLayers : order.Select(n => n!.GetValue<string>()).Where(allLayers.Contains).Concat(allLayers.Where(a => !order.Any(n => n!.GetValue<string>() == a))).ToList();
        foreach (string layer in sequence)
        {
            if (layer == "background") { if (background is not null) Fill(g, background, new RectangleF(0, 0, width, height)); continue; }
            int slotIndex = slots.ToList().FindIndex(s => "photo:" + JsonModel.Text(s, "id").ToLowerInvariant() == layer);
            if (slotIndex < 0) continue;
            var rect = SlotRect(slots[slotIndex]!, width, height);
            // Photos pair with slots by index, not by id; slots beyond the photo list get a
            // translucent box only when placeholders is set.
            if (slotIndex < photos.Count) Fill(g, photos[slotIndex], rect);
            else if (placeholders) { using var brush = new SolidBrush(Color.FromArgb(120, 180, 255, 40)); g.FillRectangle(brush, rect); using var pen = new Pen(Color.FromArgb(70, 105, 20), Math.Max(2F, width / 300F)); g.DrawRectangle(pen, rect.X, rect.Y, rect.Width, rect.Height); }
        }
        return result;
    }

    public static byte[] Jpeg(Bitmap image)
    {
        // Tries quality 92, 85, 75 and 60 and returns the first result of at most 15 MB, throwing
        // when none fits.
        var encoder = System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders().Single(c => c.FormatID == System.Drawing.Imaging.ImageFormat.Jpeg.Guid);
        foreach (long quality in new long[] { 92, 85, 75, 60 })
        {
            using var stream = new MemoryStream();
            using var parameters = new System.Drawing.Imaging.EncoderParameters(1);
            parameters.Param[0] = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Quality, quality);
            image.Save(stream, encoder, parameters);
            if (stream.Length <= 15L * 1024 * 1024) return stream.ToArray();
        }
        throw new IOException("A imagem é maior que 15 MB. Reduza o tamanho do papel.");
    }
}
