// Stand-in for the three HTTP services that the program calls and that can't be had here:
// - the refer system API ("referapi"): /login, /referout/select, /services/patient, from data.json;
// - the image center ("centerapi"): api/uploaddicom keeps uploads under uploads/, the other
//   api/ calls list and return them;
// - LINE Notify ("linenotifyapi"): api/notify prints the message.
// Start: dotnet run --project stubs/services --urls http://127.0.0.1:5100
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

// Serves fake copies of the refer API, the image center and LINE Notify from one app: a login maps
// a random token to a user from data.json, and each upload becomes a folder holding its files and
// an upload.json, which the center's list calls read back.
var app = WebApplication.Create(args);
var root = app.Environment.ContentRootPath;
var data = JsonNode.Parse(File.ReadAllText(Path.Combine(root, "data.json")));
var uploads = Directory.CreateDirectory(Path.Combine(root, "uploads")).FullName;
var sessions = new ConcurrentDictionary<string, JsonNode>();
var relaxed = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

// The center answers with its JSON text wrapped in a JSON string.
IResult Wrapped(object value) => Results.Text(JsonSerializer.Serialize(JsonSerializer.Serialize(value, relaxed), relaxed), "application/json");
JsonNode Session(HttpRequest request) =>
    sessions.GetValueOrDefault(request.Headers.Authorization.ToString().Replace("Bearer ", ""));
bool HasToken(HttpRequest request) => !string.IsNullOrEmpty(request.Headers["token"]);
IEnumerable<JsonObject> Uploads() => Directory.GetDirectories(uploads)
    .Select(d => JsonNode.Parse(File.ReadAllText(Path.Combine(d, "upload.json"))).AsObject());
IEnumerable<JsonObject> Between(string field, string pcucode, string dateStart, string dateEnd) => Uploads().Where(u =>
    (string)u[field] == pcucode && DateTime.Parse((string)u["UploadDate"]).Date >= DateTime.Parse(dateStart).Date
    && DateTime.Parse((string)u["UploadDate"]).Date <= DateTime.Parse(dateEnd).Date);
string Folder(string name) => Path.Combine(uploads, Path.GetFileName(name));

app.MapPost("/login", (HttpRequest request) =>
{
    var form = request.Form;
    var user = data["users"].AsArray().FirstOrDefault(u => (string)u["username"] == form["username"] && (string)u["password"] == form["password"]);
    if (user == null)
    {
        return Results.Json(new { ok = false, error = "invalid username or password" });
    }
    var token = Guid.NewGuid().ToString("N");
    sessions[token] = user;
    return Results.Json(new { ok = true, payload = new { info = new[] { new { fullname = (string)user["fullname"], hcode = (string)user["hcode"] } }, gateway_token = token } });
});

app.MapGet("/referout/select/{hcode}/{start}/{end}/{limit:int}", (HttpRequest request, string hcode, string start, string end, int limit) =>
{
    var user = Session(request);
    if (user == null || (string)user["hcode"] != hcode)
    {
        return Results.Unauthorized();
    }
    return Results.Json(data["referouts"].AsArray().Where(r => (string)r["hcode_from"] == hcode
        && string.Compare((string)r["refer_date"], start) >= 0 && string.Compare((string)r["refer_date"], end) <= 0).Take(limit));
});

app.MapGet("/services/patient/{cid}", (HttpRequest request, string cid) =>
{
    var user = Session(request);
    return user == null ? Results.Unauthorized() : Results.Json(data["patients"].AsArray()
        .Where(p => (string)p["cid"] == cid && (string)p["hcode"] == (string)user["hcode"]));
});

app.MapPost("/api/uploaddicom", async (HttpRequest request) =>
{
    if (!HasToken(request))
    {
        return Results.Unauthorized();
    }
    var form = await request.ReadFormAsync();
    var folder = Guid.NewGuid().ToString("N");
    Directory.CreateDirectory(Folder(folder));
    foreach (var file in form.Files)
    {
        using var stream = File.Create(Path.Combine(Folder(folder), Path.GetFileName(file.FileName)));
        await file.CopyToAsync(stream);
    }
    var upload = new JsonObject { ["FolderName"] = folder, ["UploadDate"] = DateTime.Now.ToString("s") };
    foreach (var key in new[] { "Pcufrom", "PcuTo", "ReferNo", "SmartReferNo", "UserUpload", "Cid", "HN", "Fullname" })
    {
        upload[key] = form[key].ToString();
    }
    File.WriteAllText(Path.Combine(Folder(folder), "upload.json"), upload.ToJsonString());
    return Wrapped(upload);
});

app.MapGet("/api/getdata", (HttpRequest request, string pcucode, string dateStart, string dateEnd) =>
    HasToken(request) ? Wrapped(Between("Pcufrom", pcucode, dateStart, dateEnd)) : Results.Unauthorized());

app.MapGet("/api/getdatain", (HttpRequest request, string pcucode, string dateStart, string dateEnd) =>
    HasToken(request) ? Wrapped(Between("PcuTo", pcucode, dateStart, dateEnd)) : Results.Unauthorized());

app.MapGet("/api/find", (HttpRequest request, string SmartReferNo) =>
    HasToken(request) ? Wrapped(Uploads().Where(u => (string)u["SmartReferNo"] == SmartReferNo)) : Results.Unauthorized());

app.MapGet("/api/downloaddicom", (HttpRequest request, string id) =>
    HasToken(request) ? Wrapped(new { FolderName = id, Files = Directory.GetFiles(Folder(id), "*.dcm").Select(Path.GetFileName) }) : Results.Unauthorized());

app.MapGet("/api/getfile", (HttpRequest request, string folderName, string fileName) =>
    HasToken(request) ? Results.File(File.ReadAllBytes(Path.Combine(Folder(folderName), Path.GetFileName(fileName))), "application/dicom") : Results.Unauthorized());

// A JPEG of the DICOM file whose name, less its extension, is that of fileName.
app.MapGet("/api/getimage", (HttpRequest request, string folderName, string fileName) =>
{
    if (!HasToken(request))
    {
        return Results.Unauthorized();
    }
    var dicom = Path.Combine(Folder(folderName), Path.GetFileNameWithoutExtension(fileName) + ".dcm");
    var jpeg = Path.GetTempFileName();
    using (var process = Process.Start("dcmj2pnm", new[] { "+oj", dicom, jpeg }))
    {
        process.WaitForExit();
    }
    var bytes = File.ReadAllBytes(jpeg);
    File.Delete(jpeg);
    return Results.File(bytes, "image/jpeg");
});

app.MapPost("/api/notify", (HttpRequest request) =>
{
    // Any non-empty Bearer token passes in this stub, whereas LINE Notify answers 401 for a token
    // it did not issue.
    if (!request.Headers.Authorization.ToString().StartsWith("Bearer ") || request.Headers.Authorization.ToString().Length <= 7)
    {
        return Results.Json(new { status = 401, message = "Invalid access token" }, statusCode: 401);
    }
    var message = request.HasFormContentType ? request.Form["message"].ToString() : "";
    if (message == "")
    {
        return Results.Json(new { status = 400, message = "message: must not be empty" }, statusCode: 400);
    }
    Console.WriteLine("LINE Notify: " + message);
    return Results.Json(new { status = 200, message = "ok" });
});

app.Run();
