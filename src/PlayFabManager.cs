/*
 * Handles account registration, login and per-player JSON file storage through PlayFab, and shows
 * progress in a status label. Registration creates the user, logs in, uploads the account and
 * settings files one after another, and then loads all of the entity's files. Login stores the
 * session ticket and entity key that the later data calls use, then downloads each file and
 * deserialises the settings and account into Global. GlobalFileLock counts file operations still
 * in progress, and callers poll it until it reaches zero before they continue. Uploads share one
 * pending file name and one contents object, so only one upload can be in flight at a time.
 */
using PlayFab;
using PlayFab.ClientModels;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using TMPro;
using Newtonsoft.Json;
using System.Text;
using PlayFab.DataModels;
using PlayFab.Internal;
namespace IxvoVo.Aquarium
{
    public class PlayFabManager : MonoBehaviour
    {
        public TMP_InputField UsernameObject;
        public TMP_InputField PasswordObject;
        public TMP_Text StatusLabel;

        public string SessionTicket { get; set; }

        public string entityId;
        public string entityType;

        /// <summary>
        /// These hold the name and object of the upload in progress. The PlayFab callbacks read
        /// them later, so a second UploadConfig call before the first finishes would replace them.
        /// </summary>
        public string ActiveUploadFileName;
        public object ActiveFileContents;
        public string NewFileName;

        /// <summary>
        /// Counts file requests still pending. Each request path adds one before its call and
        /// releases it in its success or failure callback, so zero means every upload and download
        /// has settled.
        /// </summary>
        public int GlobalFileLock;
        /// <summary>
        /// One retry count shared by all file downloads. Once it reaches five, failed downloads are
        /// logged and not retried.
        /// </summary>
        public int GlobalRetries;

        /// <summary>
        /// Holds the raw JSON text of each entity file, keyed by file name. A name maps to null
        /// until its download completes.
        /// </summary>
        private readonly Dictionary<string, string> _entityFileJson = new Dictionary<string, string>();
        private readonly Dictionary<string, string> _tempUpdates = new Dictionary<string, string>();

        #region API Calls

        public void Register()
        {
            Register(UsernameObject.text, PasswordObject.text);
        }

        /// <summary>
        /// On success, sets the local account name and fresh default settings. It then logs in and
        /// passes a continuation that uploads both files before the config is loaded.
        /// </summary>
        public void Register(string username, string password)
        {
            StatusLabel.text = "Registering user...";
            var request = new RegisterPlayFabUserRequest {
                Username = username,
                Password = password,
                DisplayName = username,
                RequireBothUsernameAndEmail = false,
            };

            PlayFabClientAPI.RegisterPlayFabUser(request, e => {
                StatusLabel.text = "Registration complete";

                Global.Instance.Account.username = username;
                Global.Instance.Settings = new Settings();

                // The lambda receives the config-loading action from Login and hands it to
                // FinaliseRegister, so files are read only after the new defaults are stored.
                Login(username, password, loadconfig => {
                    StartCoroutine(FinaliseRegister(loadconfig));
                });
            }, OnError);
        }

        /// <summary>
        /// Polls GlobalFileLock every 0.1 seconds until each upload settles, because starting the
        /// second UploadConfig early would overwrite the shared active-file fields.
        /// </summary>
        IEnumerator FinaliseRegister(System.Action loadconfig)
        {
            Global.Instance.PlayFabManager.UploadConfig("account.json", Global.Instance.Account);
            while (GlobalFileLock > 0)
            {
                yield return new WaitForSeconds(0.1f);
            }

            Global.Instance.PlayFabManager.UploadConfig(Global.SETTINGSJSON, Global.Instance.Settings);
            while (GlobalFileLock > 0)
            {
                yield return new WaitForSeconds(0.1f);
            }

            loadconfig();
        }

        public void Login()
        {
            // Ignores the click while a login is already in progress, using the status text as the
            // in-flight marker.
            if (StatusLabel.text == "Logging in...")
                return;

            Login(UsernameObject.text, PasswordObject.text, null);
        }

        /// <summary>
        /// When success is given, it controls when config loading starts by invoking the action it
        /// is handed. Otherwise loading starts right after login.
        /// </summary>
        public void Login(string username, string password, System.Action<System.Action> success = null)
        {
            StatusLabel.text = "Logging in...";

            Login(username, password, result => {
                SessionTicket = result.SessionTicket;
                entityId = result.EntityToken.Entity.Id;
                entityType = result.EntityToken.Entity.Type;
                Global.Instance.Account = new account { username = UsernameObject.text };

                StatusLabel.text = "Loading config...";

                if (success != null)
                {
                    success(() => {
                        StartCoroutine(GetPlayerConfig());
                    });
                }
                else
                {
                    StartCoroutine(GetPlayerConfig());
                }

            }, result => {
                // Login failures show the server's error message in the status label.
                var status = result.ErrorMessage;
                StatusLabel.text = status;
            });
        }

        public void Login(string username, string password, System.Action<LoginResult> onsuccess, System.Action<PlayFabError> onerror)
        {
            var loginrequest = new LoginWithPlayFabRequest {
                Username = username,
                Password = password
            };

            PlayFabClientAPI.LoginWithPlayFab(loginrequest, onsuccess, onerror);
        }

        /// <summary>
        /// Shows the first message of the first error-detail entry when any details exist, and
        /// falls back to the general error message otherwise.
        /// </summary>
        private void OnError(PlayFabError error)
        {
            if (error.ErrorDetails != null && error.ErrorDetails.Count > 0)
            {
                StatusLabel.text = error.ErrorDetails.Values.First().First();
            }
            else
            {
                StatusLabel.text = error.ErrorMessage;
            }
            Debug.Log(error.GenerateErrorReport());
        }

        /// <summary>
        /// If the client is not logged in, no files are loaded, but the UI is still told that login
        /// is done.
        /// </summary>
        public IEnumerator GetPlayerConfig()
        {
            if (PlayFabClientAPI.IsClientLoggedIn())
            {
                LoadAllFiles();
            }

            // Waits until the file list and every file download have settled.
            while(GlobalFileLock > 0)
                yield return new WaitForSeconds(0.1f);

            StatusLabel.text = "Log in complete";
            Global.Instance.UIManager.LoginDone();
        }

        #region File Functions

        /// <summary>
        /// Releases the single count held by the request that failed.
        /// </summary>
        private void OnSharedFailure(PlayFabError error)
        {
            Debug.LogError(error.GenerateErrorReport());
            GlobalFileLock -= 1;
        }

        private void LoadAllFiles()
        {
            GlobalFileLock += 1;

            var request = new GetFilesRequest {
                Entity = new EntityKey { Id = entityId, Type = entityType }
            };

            PlayFabDataAPI.GetFiles(request, OnGetFileMeta, OnSharedFailure);
        }
        
        /// <summary>
        /// Adds one count per file download before releasing the count from LoadAllFiles, so the
        /// lock cannot reach zero between the list and the downloads. For example, with three files
        /// the count goes 1 + 3 - 1 = 3, and each completed download lowers it until it reaches
        /// zero.
        /// </summary>
        private void OnGetFileMeta(GetFilesResponse result)
        {
            Debug.Log($"Loading {result.Metadata.Count} files");
            _entityFileJson.Clear();
            foreach (var eachFilePair in result.Metadata)
            {
                var filename = eachFilePair.Key;
                var fileInfo = eachFilePair.Value;
                // Registers a null placeholder so the name exists before its contents arrive.
                // Clearing the dictionary first keeps a reload from throwing on a duplicate key.
                _entityFileJson.Add(filename, null);
                GetActualFile(fileInfo);
            }

            GlobalFileLock -= 1;
        }

        private void GetActualFile(PlayFab.DataModels.GetFileMetadata fileData)
        {
            GlobalFileLock += 1;
            PlayFabHttp.SimpleGetCall(fileData.DownloadUrl, result =>
            {
                GlobalFileLock -= 1;

                // The settings and account files are also deserialised into Global. Any other file
                // is kept only as text.
                if(fileData.FileName == Global.SETTINGSJSON)
                {
                    Global.Instance.Settings = JsonConvert.DeserializeObject<Settings>(Encoding.UTF8.GetString(result));
                }
                if(fileData.FileName == "account.json")
                {
                    Global.Instance.Account = JsonConvert.DeserializeObject<account>(Encoding.UTF8.GetString(result));
                }

                _entityFileJson[fileData.FileName] = Encoding.UTF8.GetString(result);
            },
            error =>
            {
                // Releases this attempt's count. A retry takes a new count in GetActualFile.
                GlobalFileLock -= 1;

                Debug.Log(error);

                if (GlobalRetries < 5)
                {
                    GlobalRetries += 1;
                    Debug.Log("Retrying...");
                    // Reinitialises the PlayFab HTTP transport plugin before requesting the same
                    // file again.
                    PluginManager.GetPlugin<ITransportPlugin>(PluginContract.PlayFab_Transport, "").Initialize();

                    GetActualFile(fileData);
                }
            });
        }

        /// <summary>
        /// Does nothing before login, when no entity key is set. Otherwise it starts the three-step
        /// PlayFab upload: initiate, an HTTP PUT to the returned URL, then finalize.
        /// </summary>
        public void UploadConfig(string filename, object fileContents)
        {
            if (string.IsNullOrEmpty(entityId))
            {
                Debug.Log("Not logged in");
                return;
            }

            ActiveUploadFileName = filename;
            ActiveFileContents = fileContents;

            GlobalFileLock += 1;

            var request = new InitiateFileUploadsRequest {
                Entity = new EntityKey { Id = entityId, Type = entityType },
                FileNames = new List<string> { ActiveUploadFileName }
            };

            PlayFabDataAPI.InitiateFileUploads(request, OnInitFileUpload, OnInitFailed);
        }

        private void OnInitFailed(PlayFabError error)
        {
            // When there are too many pending upload attempts, it aborts the pending upload of
            // this file and does not try the upload again.
            if (error.Error == PlayFabErrorCode.TooManyUploadAttempts)
            {
                GlobalFileLock += 1;

                var request = new AbortFileUploadsRequest {
                    Entity = new EntityKey { Id = entityId, Type = entityType },
                    FileNames = new List<string> { ActiveUploadFileName }
                };

                PlayFabDataAPI.AbortFileUploads(request, result => {
                    
                    GlobalFileLock -= 1;
                }, OnSharedFailure);

                // Releases the count taken by UploadConfig, leaving only the abort's count, which
                // its callback or OnSharedFailure releases.
                GlobalFileLock -= 1;
                return;
            }

            OnSharedFailure(error);
        }

        private void OnInitFileUpload(InitiateFileUploadsResponse response)
        {
            // Serialises the stored contents as UTF-8 JSON with the shared serializer settings.
            // Only the first upload slot is used because one file name was requested.
            var jsonString = JsonConvert.SerializeObject(ActiveFileContents, Global.Instance.SerializerSettings);
            var bytes = Encoding.UTF8.GetBytes(jsonString);

            GlobalFileLock += 1;

            PlayFabHttp.SimplePutCall(response.UploadDetails[0].UploadUrl, bytes, b => {
                FinalizeUpload();
            },
            error => {
                Debug.Log(error);
                // No finalize follows a failed PUT, so UploadConfig's count is released here.
                GlobalFileLock -= 1;
            });

            // Releases the count taken above. The PUT callbacks run later and continue under the
            // count taken in UploadConfig.
            GlobalFileLock -= 1;
        }

        private void FinalizeUpload()
        {
            // This +1 and the -1 after the call cancel out. UploadConfig's count stays held until
            // OnUploadSuccess or OnSharedFailure releases it.
            GlobalFileLock += 1;

            var request = new FinalizeFileUploadsRequest {
                Entity = new EntityKey {Id = entityId, Type = entityType},
                FileNames = new List<string> {ActiveUploadFileName}
            };

            PlayFabDataAPI.FinalizeFileUploads(request, OnUploadSuccess, OnSharedFailure);

            GlobalFileLock -= 1;
        }

        private void OnUploadSuccess(FinalizeFileUploadsResponse result)
        {
            Debug.Log("File upload success: " + ActiveUploadFileName);
            // Releases the count taken in UploadConfig, which completes the upload.
            GlobalFileLock -= 1;
        }

        #endregion

        #endregion

    }
}
