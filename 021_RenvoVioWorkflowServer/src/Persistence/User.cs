/*
 * Keeps users.json under the store path in step with the users in the database and moves users
 * into and out of it. File writes happen only in developer mode and go through the static Try
 * helpers, which report success as a bool: saving one user or all users, and deleting by id.
 * Import reads the file, or the content of an uploaded archive entry, and passes the users to
 * UpdateDatabaseAsync. That method sorts them into create, update and optional delete sets before
 * one sync call. Export serializes all database users into a zip entry and includes password
 * hashes only on request.
 */
namespace RenvoVio.WorkflowServer.Persistence
{
    public class User : FilePersistence
    {
        [Newtonsoft.Json.JsonIgnore] public string FileName { get; set; } = "users.json";

        public string FilePath => System.IO.Path.Combine(StorePath, FileName);

        public User(WorkflowServerRuntime wsRuntime) : base(wsRuntime)
        {
        }

        /// <summary>
        /// Outside developer mode nothing is written and false is returned. Any exception is
        /// printed to the console and also reported as false.
        /// </summary>
        public static async Task<bool> TryFileSaveAsync(WorkflowServerRuntime wsRuntime)
        {
            if (!wsRuntime.ServerSettings.DeveloperMode)
            {
                return false;
            }

            try
            {
                await new User(wsRuntime).SaveAllFilesAsync().ConfigureAwait(false);
            }
            catch (Exception e)
            {
                System.Console.WriteLine(e);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Same guard and error handling as the overload above, applied to a single user.
        /// </summary>
        public static async Task<bool> TryFileSaveAsync(WorkflowServerRuntime wsRuntime, Model.User user)
        {
            if (!wsRuntime.ServerSettings.DeveloperMode)
            {
                return false;
            }

            try
            {
                await new User(wsRuntime).SaveFileAsync(user).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                System.Console.WriteLine(e);
                return false;
            }

            return true;
        }
        
        public static async Task<bool> TryFileDeleteAsync(WorkflowServerRuntime wsRuntime, Guid id)
        {
            if (!wsRuntime.ServerSettings.DeveloperMode)
            {
                return false;
            }

            try
            {
                await new User(wsRuntime).DeleteFileAsync(id).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                System.Console.WriteLine(e);
                return false;
            }

            return true;
        }
        
        /// <summary>
        /// Unlike the other Try helpers, this one has no catch, so a read or write failure reaches
        /// the caller.
        /// </summary>
        public static async Task<bool> TryFileDeleteAsync(WorkflowServerRuntime wsRuntime, IEnumerable<Guid> ids)
        {
            if (!wsRuntime.ServerSettings.DeveloperMode)
            {
                return false;
            }

            await new User(wsRuntime).DeleteFileAsync(ids).ConfigureAwait(false);

            return true;
        }

        public static async Task AddEntryAsync(WorkflowServerRuntime wsRuntime, System.IO.Compression.ZipArchive archive,
            ExportSettings settings)
        {
            // The stream is built from a byte array and starts at position 0, so CopyToAsync
            // copies the whole JSON into the entry.
            var memoryStream = await GetStreamAsync(wsRuntime, settings.IncludeUsers.WithPasswordHash).ConfigureAwait(false);
            var zipEntry = archive.CreateEntry("users.json");
            using var entryStream = zipEntry.Open();
            await memoryStream.CopyToAsync(entryStream).ConfigureAwait(false);
        }

        /// <summary>
        /// With a stream entry the users come from the archive, otherwise from users.json. The
        /// result is always true.
        /// </summary>
        public static async Task<dynamic> UpdateAsync(WorkflowServerRuntime wsRuntime, bool isInstall = false, Model.StreamEntry streamEntry = null)
        {
            var isUnZipping = streamEntry != null;
            var self = new User(wsRuntime);

            var users = isUnZipping 
                ? GetUsers(streamEntry.Content)
                : self.GetUsers();

            await self.UpdateDatabaseAsync(users, isInstall).ConfigureAwait(false);

            // After an archive import in developer mode, the file is rewritten from the database
            // so it matches what was just imported.
            if (wsRuntime.ServerSettings.DeveloperMode && isUnZipping)
            {
                await DownloadAsync(wsRuntime).ConfigureAwait(false);
            }

            return true;
        }

        public static async Task<dynamic> DownloadAsync(WorkflowServerRuntime wsRuntime)
        {
            var self = new User(wsRuntime);
            return await self.SaveAllFilesAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Overwrites the file with every user currently in the database.
        /// </summary>
        public async Task<dynamic> SaveAllFilesAsync()
        {
            var users = await DatabaseOperations.GetAllUsersAsync(runtime).ConfigureAwait(false);
            await System.IO.File.WriteAllTextAsync(FilePath, Newtonsoft.Json.JsonConvert.SerializeObject(users, IgnoreAttribute)).ConfigureAwait(false);
            return true;
        }

        /// <summary>
        /// Inserts or replaces one user in the file, matched by Id. A missing or empty file returns
        /// false and is not created; a known Id is replaced in place and a new one is appended.
        /// </summary>
        public async Task<dynamic> SaveFileAsync(Model.User newUser)
        {
            var json = System.IO.File.Exists(FilePath)
                ? await System.IO.File.ReadAllTextAsync(FilePath).ConfigureAwait(false)
                : string.Empty;

            if (json.Length == 0)
            {
                return false;
            }

            var users = Newtonsoft.Json.JsonConvert.DeserializeObject<List<Model.User>>(json, IgnoreAttribute);
            var index = users.FindIndex(user => user.Id == newUser.Id);
            if (index == -1)
            {
                users.Add(newUser);
            }
            else
            {
                users[index] = newUser;
            }

            if (!System.IO.Directory.Exists(StorePath))
            {
                System.IO.Directory.CreateDirectory(StorePath);
            }

            await System.IO.File.WriteAllTextAsync(FilePath, Newtonsoft.Json.JsonConvert.SerializeObject(users, IgnoreAttribute)).ConfigureAwait(false);
            return true;
        }

        public async Task<dynamic> DeleteFileAsync(Guid id)
        {
            // A missing or empty file returns false. An Id that is not in the file still causes
            // the file to be rewritten unchanged.
            var json = System.IO.File.Exists(FilePath)
                ? await System.IO.File.ReadAllTextAsync(FilePath).ConfigureAwait(false)
                : string.Empty;

            if (json.Length == 0)
            {
                return false;
            }

            var users = Newtonsoft.Json.JsonConvert.DeserializeObject<List<Model.User>>(json, IgnoreAttribute);
            users.RemoveAll(user => user.Id == id);

            if (!System.IO.Directory.Exists(StorePath))
            {
                System.IO.Directory.CreateDirectory(StorePath);
            }

            await System.IO.File.WriteAllTextAsync(FilePath, Newtonsoft.Json.JsonConvert.SerializeObject(users, IgnoreAttribute)).ConfigureAwait(false);
            return true;
        }
        
        public async Task<dynamic> DeleteFileAsync(IEnumerable<Guid> ids)
        {
            var json = System.IO.File.Exists(FilePath)
                ? await System.IO.File.ReadAllTextAsync(FilePath).ConfigureAwait(false)
                : string.Empty;

            if (json.Length == 0)
            {
                return false;
            }

            var users = Newtonsoft.Json.JsonConvert.DeserializeObject<List<Model.User>>(json, IgnoreAttribute);
            users.RemoveAll(user => ids.Contains(user.Id));

            if (!System.IO.Directory.Exists(StorePath))
            {
                System.IO.Directory.CreateDirectory(StorePath);
            }

            // This overload writes indented JSON, unlike the other writers here.
            await System.IO.File.WriteAllTextAsync(FilePath, Newtonsoft.Json.JsonConvert.SerializeObject(users, Newtonsoft.Json.Formatting.Indented, IgnoreAttribute))
                .ConfigureAwait(false);
            return true;
        }

        public async Task DeleteDataAsync(Guid id)
        {
            // Guid.Empty is ignored and never sent to the database.
            if (id.Equals(Guid.Empty))
            {
                return;
            }

            await DatabaseOperations.DeleteUserAsync(runtime, id).ConfigureAwait(false);
        }

        public async Task DeleteDataAsync(Guid[] ids)
        {
            if (ids == null || ids.Length == 0)
            {
                return;
            }

            await DatabaseOperations.DeleteUsersAsync(runtime, ids).ConfigureAwait(false);
        }

        /// <summary>
        /// Example: the database holds {A, B} and the incoming set is {B, C}. C is queued for
        /// creation and B for update, and A is deleted only when isInstall is true; otherwise A
        /// stays.
        /// </summary>
        public async Task<LogPersistence> UpdateDatabaseAsync(IEnumerable<Model.User> users, bool isInstall = false)
        {
            var userSync = new OpenIddict.Sync.UserSync();

            var existUsers = (await DatabaseOperations.GetAllUsersAsync(runtime).ConfigureAwait(false)).ToArray();
            var newUsers = users.ToArray();

            var existIds = existUsers.Select(user => user.Id).ToArray();
            var newIds = newUsers.Select(user => user.Id).ToArray();

            var idsToCreate = newIds.Except(existIds);
            var idsToUpdate = newIds.Intersect(existIds);
            var idsToDelete = existIds.Except(newIds);

            foreach (var user in newUsers.Where(user => idsToCreate.Contains(user.Id)))
            {
                userSync.UsersToCreate.Add(user);
            }

            // Users missing from the import are deleted at once, before the create and update sync
            // below.
            if (isInstall)
            {
                await DeleteDataAsync(idsToDelete.ToArray()).ConfigureAwait(false);
            }

            var existUserDictionary = existUsers.Where(user => idsToUpdate.Contains(user.Id)).ToDictionary(user => user.Id);

            foreach (var user in newUsers.Where(user => idsToUpdate.Contains(user.Id)))
            {
                if(existUserDictionary.TryGetValue(user.Id, out var exUser)) 
                {
                    // The incoming user takes the Lock value already stored in the database, so an
                    // update leaves Lock as it was.
                    user.Lock = exUser.Lock;
                    userSync.UsersToUpdate.Add(user);
                }
            }

            await DatabaseOperations.SyncUsersAsync(runtime, userSync).ConfigureAwait(false);

            // The returned log carries an empty message and empty lists.
            return new LogPersistence("", new List<string>(), new List<string>());
        }

        private static async Task<System.IO.Stream> GetStreamAsync(WorkflowServerRuntime wsRuntime, bool withPasswordHash)
        {
            var users = await DatabaseOperations.GetAllUsersAsync(wsRuntime.WorkflowRuntime).ConfigureAwait(false);
            var settings = new Newtonsoft.Json.JsonSerializerSettings
            {
                Formatting = Newtonsoft.Json.Formatting.Indented
            };
            // The contract resolver is swapped only when hashes are requested; otherwise the
            // default serialization applies.
            if (withPasswordHash)
            {
                settings.ContractResolver = new Utils.IgnoreJsonAttributesResolver();
            }
            var json = Newtonsoft.Json.JsonConvert.SerializeObject(users, settings);

            return new System.IO.MemoryStream(System.Text.Encoding.UTF8.GetBytes(json));
        }

        /// <summary>
        /// A null stream throws at once. Disposing the reader also closes the stream, and empty
        /// content yields no users.
        /// </summary>
        private static IEnumerable<Model.User> GetUsers(System.IO.Stream stream)
        {
            if (stream == null) 
                throw new NullReferenceException();

            string json;
            using (var reader = new System.IO.StreamReader(stream))
            {
                json = reader.ReadToEnd();
                return json.Length > 0 
                    ? Newtonsoft.Json.JsonConvert.DeserializeObject<IEnumerable<Model.User>>(json, IgnoreAttribute)
                    : Array.Empty<Model.User>();
            }
        }

        /// <summary>
        /// Reads the same path as FilePath. A missing or empty file yields no users.
        /// </summary>
        private IEnumerable<Model.User> GetUsers()
        {
            var json = System.IO.File.Exists(System.IO.Path.Combine(StorePath, FileName))
                ? System.IO.File.ReadAllText(System.IO.Path.Combine(StorePath, FileName))
                : string.Empty;

            return json.Length > 0
                ? Newtonsoft.Json.JsonConvert.DeserializeObject<IEnumerable<Model.User>>(json, IgnoreAttribute)
                : Array.Empty<Model.User>();
        }
    }
}
