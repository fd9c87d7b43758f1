// Stand-in for the video site, not the real one: a plain local server that answers the two
// addresses iTube Lite asks for, /watch?v=ID and /get_video, from a folder of video files.
// Start: dotnet run --project stubs/VideoSite -- --videos FOLDER [--urls http://127.0.0.1:PORT]
// A video's id is its file name without extension, and its title is that id.
using System.Collections.Concurrent;

var builder = WebApplication.CreateBuilder(args);
string folder = Path.GetFullPath(builder.Configuration["videos"]);
builder.WebHost.UseUrls(builder.Configuration["urls"] ?? "http://127.0.0.1:80");
var app = builder.Build();

// The token a watch page hands out for each video, checked by get_video.
var tokens = new ConcurrentDictionary<string, string>();

string VideoFile(string id, string extension)
{
    return Directory.EnumerateFiles(folder)
        .FirstOrDefault(f => Path.GetFileNameWithoutExtension(f) == id
                             && (extension == null || Path.GetExtension(f) == extension));
}

// The program POSTs with an empty body; its hidden browser GETs.
app.MapMethods("/watch", new[] { "GET", "POST" }, (string v) =>
{
    if (v == null || VideoFile(v, null) == null)
        return Results.NotFound();
    string t = tokens.GetOrAdd(v, _ => Guid.NewGuid().ToString("N"));
    return Results.Content(
        "<html><head><title>YouTube - " + v + "</title></head><body>\n" +
        "<script>var SWF_ARGS = {\"video_id\": \"" + v + "\", \"t\": \"" + t + "\"};</script>\n" +
        "</body></html>", "text/html");
});

app.MapGet("/get_video", (string video_id, string t, string fmt) =>
{
    if (video_id == null || VideoFile(video_id, null) == null)
        return Results.NotFound();
    if (!tokens.TryGetValue(video_id, out string token) || token != t)
        return Results.StatusCode(403);
    string extension = fmt switch { "18" => ".mp4", "17" => ".3gp", "5" or null => ".flv", _ => null };
    string file = extension == null ? null : VideoFile(video_id, extension);
    return file == null ? Results.NotFound() : Results.File(file, "application/octet-stream");
});

app.Run();
