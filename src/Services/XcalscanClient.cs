/*
 * Wraps every call the app makes to the scan server's REST API in static async methods that share
 * one HttpClient. Each public method builds a path and a JSON or multipart body, then hands them
 * to Send. Send adds the bearer token, turns network failures into E_GUI_SERVER_UNREACHABLE and
 * error statuses into the caller's own code, and parses the reply into a JToken or null. Callers
 * read fields from that token with null-propagation, so an empty reply gives null rather than an
 * exception. CheckConnection, StartJob and GetRecentConfigs catch failures and return a plain
 * value instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;
using Jaldedor.Models;

namespace Jaldedor.Services
{
    /// <summary>
    /// Client of the scan server's HTTP API at http://ip:port/api/. A call that fails raises
    /// AppException with a unifyErrorCode that TranslationEngine knows.
    /// </summary>
    public static class XcalscanClient
    {
        /// <summary>
        /// Every call goes through this client, so the 60-second timeout applies to each request
        /// Send makes. HttpClient does not allow Timeout to change once a request has been sent.
        /// </summary>
        private static readonly HttpClient _Http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };

        /// <summary>
        /// ip and port are pasted in unchecked, so a malformed value only shows up when the request
        /// is built or sent.
        /// </summary>
        private static string Url(string ip, string port, string path) => $"http://{ip}:{port}/api/{path}";

        /// <summary>
        /// True only when the server answers; a refused connection, a timeout or a bad address
        /// gives false.
        /// </summary>
        public static async Task<bool> CheckConnection(string ip, string port)
        {
            try
            {
                var request = new HttpRequestMessage(HttpMethod.Get, Url(ip, port, "ping"));
                // The 5-second token ends the probe well before the client's 60-second timeout;
                // its cancellation is an exception, so the result is false.
                using (var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(5)))
                {
                    // An answer with an error status also gives false, not only an unreachable
                    // server.
                    return (await _Http.SendAsync(request, cts.Token)).IsSuccessStatusCode;
                }
            }
            catch (Exception e)
            {
                Log.Logger.Warning("CheckConnection: " + e.Message);
                return false;
            }
        }

        public static async Task<string> Login(string ip, string port, string username, string password)
        {
            // No token is passed, and Send only sets the header for a non-blank token; a refused
            // login raises E_GUI_LOGIN_FAILED.
            var res = await Send(HttpMethod.Post, ip, port, null, "login", Json(new { username, password }), "E_GUI_LOGIN_FAILED");
            // Null when the reply is empty or has no token field.
            return res?["token"]?.ToString();
        }

        /// <summary>
        /// The projects with their latest scan task; sort is "field,ASC" or "field,DESC".
        /// </summary>
        public static async Task<List<TaskItem>> GetTasks(string ip, string port, string token, string sort)
        {
            // A null sort becomes an empty query value; the comma in "name,DESC" is escaped to
            // %2C.
            var res = await Send(HttpMethod.Get, ip, port, token, "projects?sort=" + Uri.EscapeDataString(sort ?? string.Empty), null, "E_GUI_GET_TASKS_FAILED");
            // An empty reply gives an empty list, so callers need not check for null.
            return res?.ToObject<List<TaskItem>>() ?? new List<TaskItem>();
        }

        public static async Task DeleteProject(string ip, string port, string token, string projUuid)
        {
            // Any reply body is ignored; only a failure or an error status raises.
            await Send(HttpMethod.Delete, ip, port, token, "projects/" + Uri.EscapeDataString(projUuid), null, "E_GUI_DELETE_TASK_FAILED");
        }

        /// <summary>
        /// Returns the uuid of the new project.
        /// </summary>
        public static async Task<string> CreateProject(string ip, string port, string token, string projId, string projName,
            string codePath, string buildPath, bool isUploadToServer, Dictionary<string, string> config)
        {
            var res = await Send(HttpMethod.Post, ip, port, token, "projects", Json(new
            {
                projectId = projId,
                projectName = projName,
                sourcePath = codePath,
                buildPath,
                uploadSource = isUploadToServer,
                scanConfig = config
            }), "E_GUI_CREATE_PROJECT_FAILED");
            return res?["id"]?.ToString();
        }

        /// <summary>
        /// Returns the id of the new scan task.
        /// </summary>
        public static async Task<string> AddScanTaskWithStatus(string ip, string port, string token, string projUuid, string status)
        {
            // The status string is passed through unchecked; the tests pass "pending", which the
            // task list shows as Preparing.
            var res = await Send(HttpMethod.Post, ip, port, token, "projects/" + Uri.EscapeDataString(projUuid) + "/scan-tasks", Json(new { status }), "E_GUI_ADD_SCAN_TASK_FAILED");
            return res?["id"]?.ToString();
        }

        /// <summary>
        /// Uploads one file as multipart form data and returns its file id.
        /// </summary>
        public static async Task<string> UploadFile(string ip, string port, string token, string filePath)
        {
            var content = new MultipartFormDataContent();
            // The whole file is read into memory before sending, and a read error is thrown from
            // here, outside Send's mapping to AppException.
            content.Add(new ByteArrayContent(File.ReadAllBytes(filePath)), "file", Path.GetFileName(filePath));
            var res = await Send(HttpMethod.Post, ip, port, token, "files", content, "E_GUI_UPLOAD_FILE_FAILED");
            return res?["id"]?.ToString();
        }

        /// <summary>
        /// True when the server accepts the job.
        /// </summary>
        public static async Task<bool> StartJob(string ip, string port, string token, string projId, string scanTaskId,
            Dictionary<string, string> files, string codePath, string buildPath, Dictionary<string, string> config, bool isUploadToServer)
        {
            try
            {
                // Callers never see this failure code, because the catch below turns every
                // AppException into false.
                await Send(HttpMethod.Post, ip, port, token, "scan-tasks/" + Uri.EscapeDataString(scanTaskId) + "/start", Json(new
                {
                    projectId = projId,
                    files,
                    sourcePath = codePath,
                    buildPath,
                    uploadSource = isUploadToServer,
                    scanConfig = config
                }), "ErrorScartScanJob");
                return true;
            }
            catch (AppException e)
            {
                Log.Logger.Error("StartJob: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Name to config JSON of the configs used before; empty when not logged in or the server
        /// does not answer.
        /// </summary>
        public static async Task<Dictionary<string, string>> GetRecentConfigs(string ip, string port, string token, string locale)
        {
            // No request is made at all in this case.
            if (string.IsNullOrWhiteSpace(token))
            {
                return new Dictionary<string, string>();
            }
            try
            {
                // Only AppException is caught, so an unreachable server and an error status both
                // end in the empty dictionary below.
                var res = await Send(HttpMethod.Get, ip, port, token, "configs/recent?locale=" + Uri.EscapeDataString(locale), null, "E_GUI_UNKNOWN_ERROR");
                return res?.ToObject<Dictionary<string, string>>() ?? new Dictionary<string, string>();
            }
            catch (AppException e)
            {
                Log.Logger.Warning("GetRecentConfigs: " + e.Message);
                return new Dictionary<string, string>();
            }
        }

        /// <summary>
        /// The anonymous object's property names become the JSON field names as written; for
        /// example, buildPath stays buildPath.
        /// </summary>
        private static HttpContent Json(object value) =>
            new StringContent(JsonConvert.SerializeObject(value), Encoding.UTF8, "application/json");

        /// <summary>
        /// Sends one call with the token as bearer; an unreachable server raises
        /// E_GUI_SERVER_UNREACHABLE, an error answer raises failCode.
        /// </summary>
        private static async Task<JToken> Send(HttpMethod method, string ip, string port, string token, string path, HttpContent content, string failCode)
        {
            HttpResponseMessage response;
            try
            {
                // The token goes on this request, not on the shared client's default headers, so
                // calls with different tokens don't affect each other.
                var request = new HttpRequestMessage(method, Url(ip, port, path)) { Content = content };
                if (!string.IsNullOrWhiteSpace(token))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                }
                response = await _Http.SendAsync(request);
            }
            catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException || e is UriFormatException || e is InvalidOperationException)
            {
                // Refused connections, timeouts (TaskCanceledException), malformed addresses and
                // invalid requests all become status 503 with the same code.
                throw new AppException(AppException.LevelError, 503, "SERVICE_UNAVAILABLE", "E_GUI_SERVER_UNREACHABLE", e.Message, e.Message);
            }

            // The body is read before the status check so that an error's body can go into the
            // message, for example "POST login: 401 <body>".
            string body = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                string message = $"{method} {path}: {(int)response.StatusCode} {body}";
                throw new AppException(AppException.LevelError, (int)response.StatusCode, response.StatusCode.ToString(), failCode, message, message);
            }
            // A blank body gives null, which is why every caller reads the result with ?.
            return string.IsNullOrWhiteSpace(body) ? null : JToken.Parse(body);
        }
    }
}
