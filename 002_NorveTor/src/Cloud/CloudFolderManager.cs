/*
 * Resolves cloud folders by slash path under a provider root, finding each level by name or by a
 * remembered cloud id and creating missing levels when asked. GetFolderFromPath walks the path one
 * segment at a time. For paths under the machine root it first calls GetMyPCFolder, which in turn
 * calls GetEllemexBackItUpFolder, so those two top levels are settled before the walk starts.
 * Found folders are cached in folderDict by path prefix, and the cloud ids of the two top folders
 * are kept for later lookups by id. The private helpers turn the event-based async cloud calls
 * into blocking calls that poll a wait handle every 300 ms until the reply arrives or the caller's
 * isBreak flag is set.
 */
using System;
using System.Collections.Generic;
using BackItUp.NLogger;
using BackItUp.OnlineService;
using NorveTor.Cloud;

namespace NorveTor.Cloud
{
    public class CloudFolderManager
    {
        /// <summary>
        /// Keys are slash paths such as "/Ellemex BackItUp/". A key is only added after a lookup
        /// misses, so Add never meets a duplicate key.
        /// </summary>
        private Dictionary<string, ICloudFolder> folderDict = new Dictionary<string, ICloudFolder>();

        /// <summary>
        /// Cloud ids of the top folder and the machine folder, set the first time each is found or
        /// created. Later cache misses fetch the folder by id instead of searching by name.
        /// </summary>
        private string CloudId4EllemexBackItUp;
        private string CloudId4MyPC;

        /// <summary>
        /// Set only by the constructor, from the text after the machine name in rootPath; it stays
        /// null otherwise.
        /// </summary>
        public string JobName { get; private set; }

        /// <summary>
        /// With rootPath "/Ellemex BackItUp/PC1/Job A/" and MachineName "PC1", IndexOf gives 18 and
        /// pos becomes 18 + 3 + 1 = 22, skipping the separator after the name. Substring(22) is
        /// "Job A/", which trims to "Job A". When rootPath is empty, only the local variable is
        /// replaced and JobName stays null.
        /// </summary>
        public CloudFolderManager(string rootPath, CloudStorageProvider provider)
        {
            if (string.IsNullOrEmpty(rootPath))
            {
                rootPath = CloudPathMapper.MachineCloudRootPath;
            }
            else
            {
                int pos = rootPath.IndexOf(CloudPathMapper.MachineName);
                if (pos != -1)
                {
                    pos = pos + CloudPathMapper.MachineName.Length + 1;
                    if (rootPath.Length > pos)
                    {
                        JobName = rootPath.Substring(pos).Trim('/', '\\');
                    }
                }
            }
        } 

        public ICloudFolder GetEllemexBackItUpFolder(ICloudFolder cloudRoot, ref bool isBreak, out bool isCreated, bool createIfNonExits = true)
        {
            isCreated = false;

            string path = "/Ellemex BackItUp/";
            ICloudFolder folder;
            // A cache hit returns at once with isCreated false and makes no cloud call.
            if (!folderDict.TryGetValue(path, out folder))
            {
                // The first lookup searches by name; after that the remembered id is used.
                if (CloudId4EllemexBackItUp == null)
                {
                    folder = GetFolder(cloudRoot, "Ellemex BackItUp", ref isBreak);
                    if(folder != null)
                    {
                        CloudId4EllemexBackItUp = folder.CloudId;
                    }
                }
                else
                {
                    folder = GetFolderById(cloudRoot, CloudId4EllemexBackItUp, ref isBreak);
                }

                // A folder is created only when the lookup found nothing, creation is allowed, and
                // the wait was not cancelled through isBreak.
                if (folder == null && createIfNonExits && !isBreak)
                {
                    folder = CreateFolder(cloudRoot, "Ellemex BackItUp", ref isBreak);
                    if(folder != null)
                    {
                        isCreated = true;
                        CloudId4EllemexBackItUp = folder.CloudId;
                    }
                }

                if (folder != null)
                {
                    // Only a non-null result is cached, so a failed or cancelled attempt is
                    // retried on the next call.
                    folderDict.Add(path, folder);
                }
            }
            return folder;
        }

        public ICloudFolder GetMyPCFolder(ICloudFolder cloudRoot, ref bool isBreak, out bool isCreated, bool createIfNonExits = true)
        {
            isCreated = false;
            string path = CloudPathMapper.MachineCloudRootPath;
            ICloudFolder folder;

            if (!folderDict.TryGetValue(path, out folder))
            {
                // isCreated is shared with the parent lookup. If the top folder was just created,
                // it cannot hold a machine folder, so the search below is skipped and the code
                // goes straight to creation.
                ICloudFolder ellemexFolder = GetEllemexBackItUpFolder(cloudRoot, ref isBreak, out isCreated, createIfNonExits);

                if (ellemexFolder != null && !isBreak)
                {
                    if (!isCreated)
                    {
                        if (CloudId4MyPC == null)
                        {
                            folder = GetFolder(ellemexFolder, CloudPathMapper.MachineName, ref isBreak);
                            if(folder != null)
                            {
                                CloudId4MyPC = folder.CloudId;
                            }
                        }
                        else
                        {
                            folder = GetFolderById(ellemexFolder, CloudId4MyPC, ref isBreak);
                        }
                    }

                    // folder is still null here when the top folder was just created, so this
                    // branch then creates the machine folder inside it.
                    if (folder == null && createIfNonExits && !isBreak)
                    {
                        folder = CreateFolder(ellemexFolder, CloudPathMapper.MachineName, ref isBreak);
                        if(folder != null)
                        {
                            isCreated = true;
                            CloudId4MyPC = folder.CloudId;
                        }
                    }

                    if (folder != null)
                    {
                        folderDict.Add(path, folder);
                    }
                }
            }
            return folder;
        }

        /// <summary>
        /// Walks a slash path one segment at a time from cloudRoot, finding or creating each level
        /// and caching each prefix. It returns null when the path is "/" or shorter, does not start
        /// with '/', or when cloudRoot is null. Missing levels are created here only when
        /// createIfNonExits is true.
        /// </summary>
        public ICloudFolder GetFolderFromPath(ICloudFolder cloudRoot, string path, ref bool isBreak, out bool isCreated, bool createIfNonExits = true)
        {
            isCreated = false;
            // The path must start with '/' and hold more than the root itself. Paths such as "" or
            // "/" give null, as does a path without a leading slash.
            if(path.Length <= 1 || path[0] != '/')
            {
                return null;
            }

            if(cloudRoot == null)
            {
                return null;
            }

            ICloudFolder folder;
            if (!folderDict.TryGetValue(path, out folder))
            {
                // The case-insensitive match routes machine-root paths through GetMyPCFolder, so
                // the top and machine folders are found or created and cached first.
                if (path.StartsWith(CloudPathMapper.MachineCloudRootPath, StringComparison.OrdinalIgnoreCase))
                {
                    if (GetMyPCFolder(cloudRoot, ref isBreak, out isCreated, createIfNonExits) == null)
                    {
                        // folder is still null from the failed TryGetValue, so a missing machine
                        // folder ends the call with null.
                        return folder;
                    }
                }

                ICloudFolder lastFolder = cloudRoot;
                // curPos always points at the slash that starts the current segment. For "/A/B/":
                // nextPos 2 gives dirPath "/A/" and dirName "A". Then nextPos 4 gives "/A/B/" and
                // "B", and curPos 4 equals Length - 1, which ends the loop. For "/A/B" the last
                // IndexOf returns -1, so dirName is Substring(3) = "B" and curPos becomes -1.
                int curPos = 0;
                do
                {
                    int nextPos = path.IndexOf("/", curPos + 1);
                    string dirPath;
                    if(nextPos != -1)
                    {
                        dirPath = path.Substring(0, nextPos + 1);
                    }
                    else
                    {
                        dirPath = path;
                    }

                    ICloudFolder curFolder;
                    // Each prefix is checked in the cache first, so only uncached levels cost a
                    // cloud call.
                    if (!folderDict.TryGetValue(dirPath, out curFolder))
                    {
                        string dirName;
                        if (nextPos == -1)
                        {
                            dirName = path.Substring(curPos + 1);
                        }
                        else
                        {
                            dirName = path.Substring(curPos + 1, nextPos - curPos - 1);
                        }

                        // Once any level has been created in this call, deeper levels cannot exist
                        // yet, so the search is skipped and they are created directly.
                        if (!isCreated)
                        {
                            curFolder = GetFolder(lastFolder, dirName, ref isBreak);
                        }

                        if (curFolder == null && createIfNonExits && !isBreak)
                        {
                            curFolder = CreateFolder(lastFolder, dirName, ref isBreak);
                            if(curFolder != null)
                            {
                                isCreated = true;
                            }
                        }

                        if(curFolder != null)
                        {
                            LogHelper.OnlineLogger.DebugFormat("Add folder into folderDict {0} and {1}", new object[] { dirPath, curFolder.Name });
                            folderDict.Add(dirPath, curFolder);
                        }
                    }

                    // A null level stops the walk and the method returns null. Otherwise the walk
                    // goes one level deeper, and the loop also ends when isBreak is set.
                    if (curFolder != null)
                    {
                        curPos = nextPos;
                        lastFolder = curFolder;
                    }
                    else
                    {
                        lastFolder = null;
                        break;
                    }
                } while (curPos != -1 && !isBreak && curPos != path.Length - 1);

                folder = lastFolder;
            }
            return folder;
        }

        /// <summary>
        /// Subscribes to ChildFound, starts FindChildAsync and blocks until the reply arrives or
        /// isBreak is set. If the wait is cancelled, eArgs is null and the result is null. A failed
        /// reply with no exception also gives null, which callers read as "not found".
        /// </summary>
        private ICloudFolder GetFolder(ICloudFolder parent, string name, ref bool isBreak)
        {
            CloudServiceWithDataEventArgs<ICloudFile> eArgs = null;
            using (System.Threading.ManualResetEvent waitEvent = new System.Threading.ManualResetEvent(false))
            {
                EventHandler<CloudServiceWithDataEventArgs<ICloudFile>> func = (s, e) =>
                {
                    eArgs = e;
                    try
                    {
                        // A reply can come in after the wait has ended and the using block has
                        // disposed the handle. The catch lets a late Set be ignored.
                        waitEvent.Set();
                    }
                    catch (ObjectDisposedException) { }
                };

                parent.ChildFound += func;
                parent.FindChildAsync(name);
                while (!isBreak && !waitEvent.WaitOne(300)) ;

                ICloudFolder folder = null;
                if (eArgs != null && eArgs.IsSucceeded)
                {
                    folder = eArgs.Data as ICloudFolder;
                }

                parent.ChildFound -= func;

                // The exception is rethrown only after the handler is detached, so no handler is
                // left attached to parent.
                if (eArgs != null && eArgs.Exception != null)
                {
                    throw eArgs.Exception;
                }

                return folder;
            }
        }

        /// <summary>
        /// Works like GetFolder but fetches by cloud id through ChildGot. Only an Unauthorized
        /// error is rethrown; any other failure gives null, which leads the callers to create the
        /// folder.
        /// </summary>
        private ICloudFolder GetFolderById(ICloudFolder parent, string cloudId, ref bool isBreak)
        {
            CloudServiceWithDataEventArgs<ICloudFile> eArgs = null;
            using (System.Threading.ManualResetEvent waitEvent = new System.Threading.ManualResetEvent(false))
            {
                EventHandler<CloudServiceWithDataEventArgs<ICloudFile>> func = (s, e) =>
                {
                    eArgs = e;
                    try
                    {
                        waitEvent.Set();
                    }
                    catch (ObjectDisposedException) { }
                };

                parent.ChildGot += func;
                parent.GetChildAsync(cloudId);
                while (!isBreak && !waitEvent.WaitOne(300)) ;

                ICloudFolder folder = null;
                if (eArgs != null)
                {
                    if (eArgs.IsSucceeded)
                    {
                        folder = eArgs.Data as ICloudFolder;
                    }
                    else
                    {
                        ThrowIfUnauthorize(eArgs);
                    }
                }

                parent.ChildGot -= func;
                return folder;
            }
        }

        /// <summary>
        /// Builds a zero-size directory entry stamped with the local time and sends it through
        /// CreateChildAsync with a callback instead of an event.
        /// </summary>
        private ICloudFolder CreateFolder(ICloudFolder parent, string name, ref bool isBreak)
        {
            CloudServiceWithDataEventArgs<ICreateResult> eArgs = null;
            using (System.Threading.ManualResetEvent waitEvent = new System.Threading.ManualResetEvent(false))
            {
                Action<CloudServiceWithDataEventArgs<ICreateResult>> func = (e) =>
                {
                    eArgs = e;
                    try
                    {
                        waitEvent.Set();
                    }
                    catch (ObjectDisposedException) { }
                };

                IUploadFile folder = new UploadFile()
                {
                    Name = name,
                    ModificationTime = DateTime.Now,
                    CreationTime = DateTime.Now,
                    IsDir = true,
                    Size = 0,
                };

                parent.CreateChildAsync(folder, func);
                while (!isBreak && !waitEvent.WaitOne(300)) ;

                ICloudFolder newFolder = null;
                if (eArgs != null)
                {
                    if (eArgs.IsSucceeded)
                    {
                        newFolder = eArgs.Data.File as ICloudFolder;
                    }
                }

                if(eArgs != null && eArgs.Exception != null)
                {
                    // A Conflict reply means a folder with this name already exists, so it is
                    // fetched by name. Any other error is rethrown.
                    if(eArgs.Exception.ServiceError == BackItUp.Network.Common.ServerErrors.Conflict)
                    {
                        newFolder = GetFolder(parent, name, ref isBreak);
                    }
                    else
                    {
                        throw eArgs.Exception;
                    }
                }

                return newFolder;
            }
        }

        /// <summary>
        /// Throws the reply's exception only for a failed reply whose error code is Unauthorized;
        /// every other reply passes through.
        /// </summary>
        private void ThrowIfUnauthorize(CloudServiceEventArgs eArgs)
        {
            if (eArgs != null && !eArgs.IsSucceeded && eArgs.Exception != null)
            {
                if(eArgs.Exception.ErrorCode == BackItUp.Network.Common.OnlineServiceErrors.Unauthorized)
                {
                    throw eArgs.Exception;
                }
            }
        }
    }
}
