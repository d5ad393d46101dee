/*
 * Keeps a capped undo/redo history and offers static helpers for deep-copying objects, choosing a
 * free numbered file name, retrying file deletes and copies, checking file existence with a time
 * limit, preparing a temp folder and classifying drives. UndoRedoList stores the newest item at
 * index 0 of each list and trims anything past the cap. The delete and copy helpers retry on
 * failure and log the last exception through ErrorLog instead of throwing. GetUnqiueFilename calls
 * itself, raising a "(n)" suffix until it finds a path that no file or directory uses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace BeldaRex
{
    public class UndoRedoList<T>
    {
        /// <summary>
        /// The newest entry is at index 0, and after each push the list holds at most maxUndos
        /// entries.
        /// </summary>
        private List<T> undoList;
        private List<T> redoList;
        private int maxUndos;

        public UndoRedoList(int mxUndo)
        {
            this.maxUndos = mxUndo;

            this.undoList = new List<T>(maxUndos);
            this.redoList = new List<T>(maxUndos);
        }

        /// <summary>
        /// Returns null for any UndoRedoType value other than Undo or Redo, so PushItem and PopItem
        /// would throw on such a value.
        /// </summary>
        private List<T> getList(UndoRedoType type)
        {
            List<T> list = null;
            switch (type)
            {
                case UndoRedoType.Undo:
                    list = this.undoList;
                    break;

                case UndoRedoType.Redo:
                    list = this.redoList;
                    break;
            }
            return list;
        }

        /// <summary>
        /// Undo maps to the redo list and Redo maps to the undo list. Any other type is passed to
        /// PushItem unchanged.
        /// </summary>
        public T PushOppositeItem(T value, UndoRedoType type)
        {
            UndoRedoType currType = type;
            if (type == UndoRedoType.Undo)
            {
                currType = UndoRedoType.Redo;
            }
            if (type == UndoRedoType.Redo)
            {
                currType = UndoRedoType.Undo;
            }
            return this.PushItem(value, currType);
        }

        /// <summary>
        /// Inserts at the front, then trims the list back to maxUndos and returns the last trimmed
        /// element. If nothing was dropped, it returns default. Example: with maxUndos 3, pushing d
        /// onto [c,b,a] gives [d,c,b] and returns a. When maxUndos is 0, each pushed item is
        /// removed at once and returned.
        /// </summary>
        public T PushItem(T value, UndoRedoType type)
        {
            List<T> list = this.getList(type);

            list.Insert(0, value);
            if (list.Count > maxUndos)
            {
                T emRet;
                emRet = default(T);
                // The loop walks every overflow slot but keeps only the last one, which is the
                // oldest entry.
                for (int i = maxUndos; i < list.Count; i++)
                {
                    emRet = list[i];
                }
                list.RemoveRange(maxUndos, list.Count - maxUndos);

                return emRet;
            }
            return default(T);
        }

        /// <summary>
        /// Takes the newest item. An empty list yields default(T), which looks the same as a stored
        /// default value.
        /// </summary>
        public T PopItem(UndoRedoType type)
        {
            List<T> list = this.getList(type);
            T emRet;
            emRet = default(T);

            if (list.Count > 0)
            {
                emRet = list[0];
                list.RemoveAt(0);
            }
            return emRet;
        }
    }

    /// <summary>
    /// A marker attribute with no behaviour in this file. Conditional is only a settable flag it
    /// carries.
    /// </summary>
    internal class PreserveAttribute : Attribute
    {
        public PreserveAttribute()
        {
        }

        public bool Conditional { get; set; }
    }

    public class Utilities
    {
        #region Operations

        public Utilities()
        {
        }

        /// <summary>
        /// Deep-copies the object through a BinaryFormatter round trip in memory. The object graph
        /// must be serializable, or Serialize throws.
        /// </summary>
        public static T Clone<T>(T RealObject)
        {
            if (RealObject == null)
            {
                return default(T);
            }
            using (Stream objectStream = new MemoryStream())
            {
                var formatter = new BinaryFormatter();
                formatter.Serialize(objectStream, RealObject);
                // Rewinds the stream so Deserialize reads from the first byte written.
                objectStream.Seek(0, SeekOrigin.Begin);

                T toret = (T)formatter.Deserialize(objectStream);
                return toret;
            }
        }

        public static T JsonClone<T>(T RealObject)
        {
            if (RealObject == null)
            {
                return default(T);
            }
            var settings = new JsonSerializerSettings();

            var resolver = new DefaultContractResolver();
            // Adds non-public members to the default public search, so private members also go
            // into the JSON copy.
            resolver.DefaultMembersSearchFlags |= System.Reflection.BindingFlags.NonPublic;
            settings.ContractResolver = resolver;

            return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(RealObject, Formatting.None, settings));
        }

        public static string GetUnqiueFilename(string filenameandpath)
        {
            int passedIndx = 1;
            return GetUnqiueFilename(filenameandpath, passedIndx);
        }

        /// <summary>
        /// Returns the path unchanged when no file or directory uses it. Otherwise it parses a
        /// "(n)" in the name part, strips it and tries n+1. Without such a suffix it tries indx+1.
        /// Example: if "a.txt" is taken, it tries "a(2).txt", then "a(3).txt".
        /// </summary>
        public static string GetUnqiueFilename(string filenameandpath, int indx)
        {
            if (!File.Exists(filenameandpath) && !Directory.Exists(filenameandpath))
            {
                return filenameandpath;
            }

            int firstindx = filenameandpath.LastIndexOf('(');
            int lastindx = filenameandpath.LastIndexOf(')');
            string extPart = Path.GetExtension(filenameandpath);
            // Index where the file name begins, so parentheses in directory names are ignored.
            int nameStart = filenameandpath.Length - Path.GetFileName(filenameandpath).Length;

            if (firstindx >= nameStart && lastindx >= nameStart)
            {
                // A failed parse sets indx to 0 and leaves the name as it is, so "a(x).txt" leads
                // to "a(x)(1).txt".
                if (int.TryParse(filenameandpath.Substring(firstindx + 1, lastindx - firstindx - 1), out indx))
                {
                    filenameandpath = filenameandpath.Substring(0, firstindx);
                }
            }

            indx++;
            //find the last copy index
            string newFileNameandPath = Path.GetFileNameWithoutExtension(filenameandpath) + "(" + indx.ToString() + ")" + extPart;
            newFileNameandPath = Path.Combine(Path.GetDirectoryName(filenameandpath), newFileNameandPath);

            return GetUnqiueFilename(newFileNameandPath, indx);
        }

        /// <summary>
        /// Makes up to 100 attempts with a 5 ms pause after each failure. A missing file counts as
        /// success.
        /// </summary>
        public static void TolerantFileDelete(string filepath)
        {
            int retryCnt = 0;
            bool gotError = false;
            Exception err = null;
            do
            {
                try
                {
                    if (File.Exists(filepath))
                    {
                        File.Delete(filepath);
                    }

                    gotError = false;
                }
                catch (Exception x)
                {
                    gotError = true;
                    err = x;
                    Thread.Sleep(5);
                }
                retryCnt++;
            } while (gotError && retryCnt < 100);

            // Only the exception from the last attempt is logged, and the caller sees no failure.
            if (gotError)
            {
                ErrorLog.LogError(err, "TolerantFileDelete src:" + filepath);
            }
        }

        /// <summary>
        /// Creates the destination folder on each attempt and overwrites an existing destination. A
        /// missing source is treated as success without copying.
        /// </summary>
        public static void TolerantFileCopy(string src, string dest)
        {
            int retryCnt = 0;
            bool gotError = false;
            Exception err = null;
            do
            {
                try
                {
                    string dpath = Path.GetDirectoryName(dest);
                    if (!Directory.Exists(dpath))
                    {
                        Directory.CreateDirectory(dpath);
                    }

                    if (File.Exists(src))
                    {
                        File.Copy(src, dest, true);
                    }
                    gotError = false;
                }
                catch (Exception x)
                {
                    gotError = true;
                    err = x;
                    Thread.Sleep(5);
                }
                retryCnt++;
            } while (gotError && retryCnt < 100);

            if (gotError)
            {
                ErrorLog.LogError(err, "TolerantFileCopy src:" + src + "| dest:" + dest);
            }
        }

        /// <summary>
        /// Runs File.Exists on a separate thread and waits up to the given milliseconds. On timeout
        /// it reports false and aborts that thread.
        /// </summary>
        public static bool FastPathExists(string path, int timeOutMilliSeconds)
        {
            // The initial true is always replaced, either by the thread's result or by the timeout
            // branch.
            bool exists = true;
            var t = new Thread(
                () =>
                {
                    exists = File.Exists(path);
                }
            );
            t.Start();
            if (!t.Join(timeOutMilliSeconds))
            { // timeout - kill thread t
                exists = false;
                t.Abort();
            }
            return exists;
        }

        public static string GetLocalTempPath()
        {
            string zutemp = Path.Combine(Path.GetTempPath(), "Zu3D");
            // The path is upper-cased before the placeholder check, so only the upper-case
            // "%USERNAME%" form is searched for. The folder is created if it is missing.
            zutemp = zutemp.ToUpper();
            if (zutemp.Contains("%USERNAME%"))
            {
                zutemp = zutemp.Replace("%USERNAME%", Environment.UserName);
            }
            if (!Directory.Exists(zutemp))
            {
                Directory.CreateDirectory(zutemp);
            }
            return zutemp;
        }

        /// <summary>
        /// Returns 1 for a network drive, 0 for any other drive type, and -1 when no drive matches.
        /// The letter is compared with the first character of the drive name, case-sensitively.
        /// </summary>
        public static int IsNetworkDrive(char driveLetter)
        {
            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                if (drive.ToString()[0] == driveLetter)
                {
                    if (drive.DriveType == DriveType.Network)
                    {
                        return 1;
                    }
                    return 0;
                }
            }
            return -1;
        }

        #endregion Operations
    }
}
