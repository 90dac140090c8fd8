// Stand-in for the PlayFab SDK (a sign-in and storage service). It does the work locally: users and
// entity files live in the folder named by AQUARIUM_PLAYFAB_DIR (default: playfab-data), so an
// account outlives a run. As with the real SDK, every answer reaches its callback on a later frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using PlayFab.ClientModels;
using PlayFab.DataModels;
using PlayFab.Internal;
using UnityEngine;

namespace PlayFab
{
    public enum PlayFabErrorCode
    {
        InvalidParams = 1000,
        AccountNotFound = 1001,
        InvalidUsernameOrPassword = 1142,
        UsernameNotAvailable = 1009,
        TooManyUploadAttempts = 1377,
        FileNotFound = 1378
    }

    public class PlayFabError
    {
        public PlayFabErrorCode Error;
        public string ErrorMessage;
        public Dictionary<string, List<string>> ErrorDetails;

        public string GenerateErrorReport()
        {
            var report = new StringBuilder(ErrorMessage);
            foreach (var detail in ErrorDetails ?? new Dictionary<string, List<string>>())
            {
                report.Append("\n").Append(detail.Key).Append(": ").Append(string.Join(", ", detail.Value));
            }
            return report.ToString();
        }
    }

    public enum PluginContract
    {
        PlayFab_Transport
    }

    public interface ITransportPlugin
    {
        void Initialize();
    }

    public static class PluginManager
    {
        private class Transport : ITransportPlugin
        {
            public void Initialize()
            {
            }
        }

        /// <summary>
        /// Ignores the contract and name and returns a new transport whose Initialize does nothing,
        /// while the SDK hands back the plugin registered for the contract, by default its HTTP
        /// transport.
        /// </summary>
        public static T GetPlugin<T>(PluginContract contract, string instanceName = "") where T : class
        {
            return new Transport() as T;
        }
    }

    internal class User
    {
        public string Password;
        public string EntityId;
    }

    public static class PlayFabClientAPI
    {
        private static bool _loggedIn;

        internal static string Folder
        {
            get { return Path.GetFullPath(Environment.GetEnvironmentVariable("AQUARIUM_PLAYFAB_DIR") ?? "playfab-data"); }
        }

        internal static PlayFabError Fail(PlayFabErrorCode code, string message, string field = null, string detail = null)
        {
            return new PlayFabError
            {
                Error = code,
                ErrorMessage = message,
                ErrorDetails = field == null ? null : new Dictionary<string, List<string>> { { field, new List<string> { detail } } }
            };
        }

        private static Dictionary<string, User> Users()
        {
            var path = Path.Combine(Folder, "users.json");
            return File.Exists(path) ? JsonConvert.DeserializeObject<Dictionary<string, User>>(File.ReadAllText(path)) : new Dictionary<string, User>();
        }

        private static string Hash(string password)
        {
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(password)));
        }

        internal static void Answer<T>(PlayFabError error, Func<T> result, Action<T> resultCallback, Action<PlayFabError> errorCallback)
        {
            PlayFabHttp.Later(() =>
            {
                if (error != null)
                {
                    errorCallback?.Invoke(error);
                }
                else
                {
                    resultCallback?.Invoke(result());
                }
            });
        }

        /// <summary>
        /// The stub sets this flag while handling LoginWithPlayFab, so it reads true before the
        /// login callback runs and false after any failed attempt. The SDK only counts a login once
        /// the server's answer has come back.
        /// </summary>
        public static bool IsClientLoggedIn()
        {
            return _loggedIn;
        }

        /// <summary>
        /// DisplayName and RequireBothUsernameAndEmail are not read and no email is asked for,
        /// whereas the PlayFab service requires an email unless RequireBothUsernameAndEmail is
        /// false.
        /// </summary>
        public static void RegisterPlayFabUser(RegisterPlayFabUserRequest request, Action<RegisterPlayFabUserResult> resultCallback, Action<PlayFabError> errorCallback)
        {
            var users = Users();
            PlayFabError error = null;
            if (request.Username == null || !Regex.IsMatch(request.Username, "^[A-Za-z0-9]{3,20}$"))
            {
                error = Fail(PlayFabErrorCode.InvalidParams, "Invalid input parameters", "Username", "Username must be 3 to 20 letters or digits.");
            }
            else if (request.Password == null || request.Password.Length < 6 || request.Password.Length > 100)
            {
                error = Fail(PlayFabErrorCode.InvalidParams, "Invalid input parameters", "Password", "Password must be between 6 and 100 characters.");
            }
            else if (users.Keys.Any(u => string.Equals(u, request.Username, StringComparison.OrdinalIgnoreCase)))
            {
                error = Fail(PlayFabErrorCode.UsernameNotAvailable, "Username not available", "Username", "User name already exists.");
            }
            else
            {
                // Accounts live in users.json with a SHA-256 hex hash of the password, which
                // LoginWithPlayFab compares. With the SDK the service keeps accounts and the
                // client stores none.
                users[request.Username] = new User { Password = Hash(request.Password), EntityId = Guid.NewGuid().ToString("N").Substring(0, 16).ToUpperInvariant() };
                Directory.CreateDirectory(Folder);
                File.WriteAllText(Path.Combine(Folder, "users.json"), JsonConvert.SerializeObject(users));
            }
            Answer(error, () => new RegisterPlayFabUserResult(), resultCallback, errorCallback);
        }

        public static void LoginWithPlayFab(LoginWithPlayFabRequest request, Action<LoginResult> resultCallback, Action<PlayFabError> errorCallback)
        {
            Users().TryGetValue(request.Username ?? "", out var user);
            PlayFabError error = user == null ? Fail(PlayFabErrorCode.AccountNotFound, "User not found")
                : user.Password != Hash(request.Password ?? "") ? Fail(PlayFabErrorCode.InvalidUsernameOrPassword, "Invalid username or password")
                : null;
            _loggedIn = error == null;
            Answer(error, () => new LoginResult
            {
                SessionTicket = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)),
                EntityToken = new EntityTokenResponse { Entity = new EntityKey { Id = user.EntityId, Type = "title_player_account" } }
            }, resultCallback, errorCallback);
        }
    }

    public static class PlayFabDataAPI
    {
        private static string EntityFolder(EntityKey entity, string part)
        {
            var folder = Path.Combine(PlayFabClientAPI.Folder, "entities", Path.GetFileName(entity.Id), part);
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// No data call here checks for a login, while the SDK's data API throws when no entity is
        /// logged in.
        /// </summary>
        public static void GetFiles(GetFilesRequest request, Action<GetFilesResponse> resultCallback, Action<PlayFabError> errorCallback)
        {
            var files = EntityFolder(request.Entity, "files");
            // Each DownloadUrl is a file URL into the entity's files folder, which SimpleGetCall
            // reads from disk; the service gives HTTP download links.
            PlayFabClientAPI.Answer(null, () => new GetFilesResponse
            {
                Metadata = Directory.GetFiles(files).ToDictionary(Path.GetFileName, f => new GetFileMetadata { FileName = Path.GetFileName(f), DownloadUrl = new Uri(f).AbsoluteUri })
            }, resultCallback, errorCallback);
        }

        public static void InitiateFileUploads(InitiateFileUploadsRequest request, Action<InitiateFileUploadsResponse> resultCallback, Action<PlayFabError> errorCallback)
        {
            var pending = EntityFolder(request.Entity, "pending");
            var names = request.FileNames.Select(Path.GetFileName).ToList();
            var error = names.Any(n => File.Exists(Path.Combine(pending, n)))
                ? PlayFabClientAPI.Fail(PlayFabErrorCode.TooManyUploadAttempts, "An upload of this file is already pending")
                : null;
            if (error == null)
            {
                names.ForEach(n => File.WriteAllBytes(Path.Combine(pending, n), new byte[0]));
            }
            PlayFabClientAPI.Answer(error, () => new InitiateFileUploadsResponse
            {
                UploadDetails = names.Select(n => new InitiateFileUploadMetadata { FileName = n, UploadUrl = new Uri(Path.Combine(pending, n)).AbsoluteUri }).ToList()
            }, resultCallback, errorCallback);
        }

        public static void AbortFileUploads(AbortFileUploadsRequest request, Action<AbortFileUploadsResponse> resultCallback, Action<PlayFabError> errorCallback)
        {
            var pending = EntityFolder(request.Entity, "pending");
            request.FileNames.ForEach(n => File.Delete(Path.Combine(pending, Path.GetFileName(n))));
            PlayFabClientAPI.Answer(null, () => new AbortFileUploadsResponse(), resultCallback, errorCallback);
        }

        public static void FinalizeFileUploads(FinalizeFileUploadsRequest request, Action<FinalizeFileUploadsResponse> resultCallback, Action<PlayFabError> errorCallback)
        {
            var pending = EntityFolder(request.Entity, "pending");
            var files = EntityFolder(request.Entity, "files");
            var missing = request.FileNames.Select(Path.GetFileName).FirstOrDefault(n => !File.Exists(Path.Combine(pending, n)));
            if (missing == null)
            {
                request.FileNames.ForEach(n => File.Move(Path.Combine(pending, Path.GetFileName(n)), Path.Combine(files, Path.GetFileName(n)), true));
            }
            var error = missing == null ? null : PlayFabClientAPI.Fail(PlayFabErrorCode.FileNotFound, "No pending upload of " + missing);
            PlayFabClientAPI.Answer(error, () => new FinalizeFileUploadsResponse(), resultCallback, errorCallback);
        }
    }
}

namespace PlayFab.Internal
{
    /// <summary>Reads and writes the files behind the stand-in's download and upload URLs, and
    /// answers callbacks at the next frame through a hidden object of its own.</summary>
    public class PlayFabHttp : MonoBehaviour
    {
        private static PlayFabHttp _instance;

        internal static void Later(Action answer)
        {
            if (!_instance)
            {
                var go = new GameObject("PlayFabHttp") { hideFlags = HideFlags.HideAndDontSave };
                _instance = go.AddComponent<PlayFabHttp>();
            }
            _instance.StartCoroutine(NextFrame(answer));
        }

        private static IEnumerator NextFrame(Action answer)
        {
            yield return null;
            answer();
        }

        /// <summary>
        /// Reads the local file the URL points to instead of making an HTTP GET; a missing file
        /// gives a 404-style message.
        /// </summary>
        public static void SimpleGetCall(string fullUrl, Action<byte[]> successCallback, Action<string> errorCallback)
        {
            var path = new Uri(fullUrl).LocalPath;
            var bytes = File.Exists(path) ? File.ReadAllBytes(path) : null;
            Later(() =>
            {
                if (bytes == null)
                {
                    errorCallback?.Invoke("404 Not Found: " + fullUrl);
                }
                else
                {
                    successCallback?.Invoke(bytes);
                }
            });
        }

        /// <summary>
        /// Writes to disk instead of making an HTTP PUT, and only over the empty placeholder that
        /// InitiateFileUploads made, so a URL with no pending upload fails.
        /// </summary>
        public static void SimplePutCall(string fullUrl, byte[] payload, Action<byte[]> successCallback, Action<string> errorCallback)
        {
            var path = new Uri(fullUrl).LocalPath;
            bool pending = File.Exists(path);
            if (pending)
            {
                File.WriteAllBytes(path, payload);
            }
            Later(() =>
            {
                if (pending)
                {
                    successCallback?.Invoke(new byte[0]);
                }
                else
                {
                    errorCallback?.Invoke("403 Forbidden: no pending upload at " + fullUrl);
                }
            });
        }
    }
}

namespace PlayFab.ClientModels
{
    public class RegisterPlayFabUserRequest
    {
        public string Username;
        public string Password;
        public string DisplayName;
        public bool? RequireBothUsernameAndEmail;
    }

    public class RegisterPlayFabUserResult
    {
    }

    public class LoginWithPlayFabRequest
    {
        public string Username;
        public string Password;
    }

    public class EntityTokenResponse
    {
        public EntityKey Entity;
    }

    public class LoginResult
    {
        public string SessionTicket;
        public EntityTokenResponse EntityToken;
    }
}

namespace PlayFab.DataModels
{
    public class EntityKey
    {
        public string Id;
        public string Type;
    }

    public class GetFilesRequest
    {
        public EntityKey Entity;
    }

    public class GetFileMetadata
    {
        public string FileName;
        public string DownloadUrl;
    }

    public class GetFilesResponse
    {
        public Dictionary<string, GetFileMetadata> Metadata;
    }

    public class InitiateFileUploadsRequest
    {
        public EntityKey Entity;
        public List<string> FileNames;
    }

    public class InitiateFileUploadMetadata
    {
        public string FileName;
        public string UploadUrl;
    }

    public class InitiateFileUploadsResponse
    {
        public List<InitiateFileUploadMetadata> UploadDetails;
    }

    public class AbortFileUploadsRequest
    {
        public EntityKey Entity;
        public List<string> FileNames;
    }

    public class AbortFileUploadsResponse
    {
    }

    public class FinalizeFileUploadsRequest
    {
        public EntityKey Entity;
        public List<string> FileNames;
    }

    public class FinalizeFileUploadsResponse
    {
    }
}
