/*
 * Tracks server files cached in a session's temp folder through a static per-name table, so every
 * caller asking for a name shares one object with its status and timestamp. LoadInfo takes the
 * cached file's time from ResourceProvider, and UpdateCache writes new content through it, stamps
 * the file and sets Loaded.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ELVAZO.NetworkClient.Resources
{
    public enum AsyncResourceStatus
    {
        Queued,
        Loading,
        Loaded,
        Cached,
        LoadingFailed
    }

    /// <summary>
    /// Eine Datei des Servers, die im Temp-Verzeichnis der Session zwischengespeichert wird.
    /// Je Name gibt es nur eine Instanz, damit eine hängige Ladeanforderung wiedergefunden wird.
    /// </summary>
    public class Resource
    {
        /// <summary>
        /// Guarded by locking on itself; names compare case-sensitively, and entries are never
        /// removed.
        /// </summary>
        private static readonly Dictionary<string, Resource> resources = new Dictionary<string, Resource>();

        public string Name { get; set; }
        public string TempPath { get; set; }
        public string Origin { get; set; }
        public DateTime? Timestamp { get; set; }
        public AsyncResourceStatus Status { get; set; }
        public bool HasBeenUpdatedInThisSession { get; set; }

        public string FullPath
        {
            get { return ResourceProvider.GetTempFilePath(TempPath, Name); }
        }

        public bool Exists
        {
            get { return File.Exists(FullPath); }
        }

        public static Resource GetResoure(string name, string tempDir)
        {
            Resource result = GetResoure<Resource>(name);
            // TempPath is set on the shared instance on each call, so the last caller's folder
            // applies to every holder of this name.
            result.TempPath = tempDir;
            return result;
        }

        protected static T GetResoure<T>(string name) where T : Resource, new()
        {
            lock (resources)
            {
                Resource result;
                if (!resources.TryGetValue(name, out result))
                {
                    // A name is bound to the type of its first request: asking ResourceIcon for a
                    // name first created as a plain Resource fails the cast below.
                    result = new T { Name = name };
                    resources.Add(name, result);
                }

                return (T)result;
            }
        }

        /// <summary>
        /// Liest die Zeit der Datei im Cache, damit die nächste Ladeanforderung If-Modified-Since fragt.
        /// </summary>
        public void LoadInfo()
        {
            Timestamp = ResourceProvider.LoadModifiedTimeFromCacheFile(TempPath, Name);
        }

        public void UpdateCache(byte[] content)
        {
            UpdateCache(content, DateTime.Now);
        }

        public void UpdateCache(byte[] content, DateTime lastModified)
        {
            // Null content leaves the file and Status unchanged.
            if (content == null)
            {
                return;
            }

            using (Stream stream = ResourceProvider.SaveStreamToCache(TempPath, Name))
            {
                stream.Write(content, 0, content.Length);
            }

            // The creation time carries the given last-modified time; the one-argument overload
            // passes the current local time.
            File.SetCreationTime(FullPath, lastModified);
            Status = AsyncResourceStatus.Loaded;
        }
    }

    public class ResourceIcon : Resource
    {
        public static ResourceIcon GetResoure(string name)
        {
            return GetResoure<ResourceIcon>(name);
        }
    }
}
