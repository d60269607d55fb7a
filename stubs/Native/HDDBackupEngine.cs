// Stand-in for the native HDD backup engine (HDDBackup_* of the engine DLL). Each queued file is
// copied on the engine's own thread to <target>/<backup folder>/<source path without ':'> (a plain
// folder), or appended to <target>/<backup folder>.nba (an archive: per-file Deflate when the job
// compresses, AES under a key derived from the password), raising the engine's callbacks:
// Start, per file ItemStart and ItemEnd, AllFileBackedup (the caller writes its .nbi and .nbix
// then, and they are stored too), End. Archive layout (read by HDDRestoreNativeMethods and
// JobData.ExtactNbiFromNba): "NBA1", an encrypted flag byte, [16 bytes salt, 32 bytes password
// verifier], the blobs ([16 bytes IV] + data) at the offsets the callbacks report, the stored
// index files, their table (name, offset, size ...), its count and offset, "NBAT".
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using NBEngineLib;

namespace NorveTor.Native
{
    public static class HDDBackupNativeMethods
    {
        public static IntPtr HDDBackup_Create(IntPtr pUserData, IntPtr pfnCallback)
        {
            var callback = Marshal.GetDelegateForFunctionPointer<HDDBackup_Callback>(pfnCallback);
            return EngineHandles<HDDBackupEngine>.Add(new HDDBackupEngine(pUserData, callback));
        }

        public static int HDDBackup_Init(IntPtr handle, ref HDDBACKUPINITINFO info)
        {
            HDDBackupEngine engine = EngineHandles<HDDBackupEngine>.Get(handle);
            if (engine == null)
            {
                return -1;
            }
            engine.Info = info;
            return 0;
        }

        public static int HDDBackup_AddTransferItem(IntPtr handle, ref HDDTRANSFERITEM item)
        {
            HDDBackupEngine engine = EngineHandles<HDDBackupEngine>.Get(handle);
            return engine == null ? -1 : engine.Add(item, false, null, null);
        }

        public static int HDDBackup_AddTransferItemEnd(IntPtr handle, string nbiFilePath, string nbixFilePath)
        {
            HDDBackupEngine engine = EngineHandles<HDDBackupEngine>.Get(handle);
            return engine == null ? -1 : engine.Add(new HDDTRANSFERITEM(), true, nbiFilePath, nbixFilePath);
        }

        public static int HDDBackup_Cancel(IntPtr handle)
        {
            HDDBackupEngine engine = EngineHandles<HDDBackupEngine>.Get(handle);
            return engine == null ? -1 : engine.Cancel();
        }

        /// <summary>Deletes what the run wrote: its folder or its archive.</summary>
        public static int HDDBackup_Undo(IntPtr handle)
        {
            HDDBackupEngine engine = EngineHandles<HDDBackupEngine>.Get(handle);
            if (engine == null)
            {
                return -1;
            }
            string folder = Path.Combine(engine.Info.szTargetFolder, engine.Info.szBackupFolder);
            try
            {
                if (Directory.Exists(folder))
                {
                    Directory.Delete(folder, true);
                }
                File.Delete(folder + ".nba");
            }
            catch (Exception)
            {
                return -1;
            }
            return 0;
        }

        public static int HDDBackup_Destory(IntPtr handle)
        {
            HDDBackupEngine engine = EngineHandles<HDDBackupEngine>.Remove(handle);
            if (engine == null)
            {
                return -1;
            }
            engine.Cancel();
            engine.Join();
            return 0;
        }
    }

    internal class HDDBackupEngine
    {
        public HDDBACKUPINITINFO Info;
        private readonly IntPtr _userData;
        private readonly HDDBackup_Callback _callback;
        private readonly Queue<HDDTRANSFERITEM> _queue = new Queue<HDDTRANSFERITEM>();
        private bool _isEnd;
        private bool _isCancelled;
        private string _nbiFilePath;
        private string _nbixFilePath;
        private Thread _worker;

        public HDDBackupEngine(IntPtr userData, HDDBackup_Callback callback)
        {
            _userData = userData;
            _callback = callback;
        }

        /// <summary>Queues a file, or the end of input; the worker starts with the first call.</summary>
        public int Add(HDDTRANSFERITEM item, bool isEnd, string nbiFilePath, string nbixFilePath)
        {
            lock (_queue)
            {
                if (isEnd)
                {
                    _isEnd = true;
                    _nbiFilePath = nbiFilePath;
                    _nbixFilePath = nbixFilePath;
                }
                else
                {
                    _queue.Enqueue(item);
                }
                if (_worker == null)
                {
                    _worker = new Thread(Work) { IsBackground = true, Name = "HDD backup engine" };
                    _worker.Start();
                }
                Monitor.PulseAll(_queue);
            }
            return 0;
        }

        public int Cancel()
        {
            lock (_queue)
            {
                _isCancelled = true;
                Monitor.PulseAll(_queue);
            }
            return 0;
        }

        public void Join()
        {
            Thread worker;
            lock (_queue)
            {
                worker = _worker;
            }
            if (worker != null && worker != Thread.CurrentThread)
            {
                worker.Join();
            }
        }

        /// <summary>The next queued file; false at the end of input or on cancel.</summary>
        private bool Next(out HDDTRANSFERITEM item)
        {
            lock (_queue)
            {
                while (!_isCancelled && !_isEnd && _queue.Count == 0)
                {
                    Monitor.Wait(_queue);
                }
                item = _isCancelled || _queue.Count == 0 ? new HDDTRANSFERITEM() : _queue.Dequeue();
                return !_isCancelled && item.szSrcFile != null;
            }
        }

        private void Raise(HDDBackupEvent ev, HDDCALLBACKINFO info)
        {
            _callback(_userData, ev, IntPtr.Zero, ref info);
        }

        private void Work()
        {
            var error = NB_ERROR_CODE.EC_SUCCESS;
            string folder = Path.Combine(Info.szTargetFolder, Info.szBackupFolder);
            string owner = Info.IsArchive ? Info.szBackupFolder + ".nba" : Info.szBackupFolder;
            FileStream archive = null;
            Raise(HDDBackupEvent.HDDBackupEvent_Start, new HDDCALLBACKINFO());
            try
            {
                byte[] key = null;
                if (Info.IsArchive)
                {
                    archive = new FileStream(folder + ".nba", FileMode.Create, FileAccess.ReadWrite);
                    key = HDDArchive.WriteHeader(archive, Info.szPassword);
                }
                else
                {
                    Directory.CreateDirectory(folder);
                }

                HDDTRANSFERITEM item;
                while (error == NB_ERROR_CODE.EC_SUCCESS && Next(out item))
                {
                    error = BackupOne(item, folder, owner, archive, key);
                }
                if (_isCancelled)
                {
                    error = NB_ERROR_CODE.EC_ABORT_BY_USER;
                }
                if (error == NB_ERROR_CODE.EC_SUCCESS)
                {
                    Raise(HDDBackupEvent.HDDBackupEvent_AllFileBackedup, new HDDCALLBACKINFO());
                    StoreIndexFiles(folder, archive);
                }
            }
            catch (Exception ex)
            {
                error = HDDArchive.ToError(ex);
            }
            finally
            {
                if (archive != null)
                {
                    archive.Dispose();
                }
            }
            Raise(HDDBackupEvent.HDDBackupEvent_End, new HDDCALLBACKINFO { isSuccessFul = error == NB_ERROR_CODE.EC_SUCCESS, nErrorCode = (int)error });
        }

        /// <summary>Backs up one file; only a full disk ends the run, other errors fail the file.</summary>
        private NB_ERROR_CODE BackupOne(HDDTRANSFERITEM item, string folder, string owner, FileStream archive, byte[] key)
        {
            var info = new HDDCALLBACKINFO { szFilePath = item.szSrcFile, llItemSize = item.llFileSize };
            Raise(HDDBackupEvent.HDDBackupEvent_ItemStart, info);
            long start = archive == null ? 0 : archive.Position;
            try
            {
                using (var source = new FileStream(item.szSrcFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    info.llItemSize = source.Length;
                    if (archive == null)
                    {
                        string copy = Path.Combine(folder, HDDArchive.MapPath(item.szSrcFile));
                        Directory.CreateDirectory(Path.GetDirectoryName(copy));
                        using (var target = new FileStream(copy, FileMode.Create, FileAccess.Write))
                        {
                            info.dwCRC = HDDArchive.WriteBlob(source, target, null, false);
                            info.ll64CompressedSize = target.Length;
                        }
                    }
                    else
                    {
                        info.isCompressed = Info.nCompressLevel >= 0;
                        info.dwCRC = HDDArchive.WriteBlob(source, archive, key, info.isCompressed);
                        info.ll64StartOffset = start;
                        info.ll64CompressedSize = archive.Position - start;
                    }
                }
                info.isSuccessFul = true;
                info.isCompeleted = true;
                info.szOwnerFile = owner;
            }
            catch (Exception ex)
            {
                info.isCompressed = false;
                info.nErrorCode = (int)HDDArchive.ToError(ex);
                if (archive != null)
                {
                    archive.SetLength(start);
                    archive.Position = start;
                }
            }
            Raise(HDDBackupEvent.HDDBackupEvent_ItemEnd, info);
            return info.nErrorCode == (int)NB_ERROR_CODE.EC_NO_ENOUGH_SPACE ? NB_ERROR_CODE.EC_NO_ENOUGH_SPACE : NB_ERROR_CODE.EC_SUCCESS;
        }

        /// <summary>Stores the caller's .nbi and .nbix in the folder root, or in the archive with a table.</summary>
        private void StoreIndexFiles(string folder, FileStream archive)
        {
            var table = new List<KeyValuePair<string, long[]>>();
            foreach (string path in new[] { _nbiFilePath, _nbixFilePath })
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                {
                    continue;
                }
                if (archive == null)
                {
                    File.Copy(path, Path.Combine(folder, Path.GetFileName(path)), true);
                    continue;
                }
                long position = archive.Position;
                using (var source = File.OpenRead(path))
                {
                    source.CopyTo(archive);
                }
                table.Add(new KeyValuePair<string, long[]>(Path.GetFileName(path), new[] { position, archive.Position - position }));
            }
            if (archive != null)
            {
                long tablePosition = archive.Position;
                var writer = new BinaryWriter(archive, Encoding.UTF8);
                foreach (var entry in table)
                {
                    writer.Write(entry.Key);
                    writer.Write(entry.Value[0]);
                    writer.Write(entry.Value[1]);
                }
                writer.Write(table.Count);
                writer.Write(tablePosition);
                writer.Write(HDDArchive.TableMagic);
                writer.Flush();
            }
        }
    }

    /// <summary>The archive format shared by the backup and restore stand-ins.</summary>
    internal static class HDDArchive
    {
        private static readonly byte[] HeaderMagic = Encoding.ASCII.GetBytes("NBA1");
        public static readonly byte[] TableMagic = Encoding.ASCII.GetBytes("NBAT");
        private static readonly uint[] CrcTable = new uint[256];

        static HDDArchive()
        {
            for (uint i = 0; i < 256; i++)
            {
                uint c = i;
                for (int k = 0; k < 8; k++)
                {
                    c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                }
                CrcTable[i] = c;
            }
        }

        /// <summary>C:\a\b becomes C\a\b, /home/u/b becomes home/u/b, \\host\share\x becomes host\share\x.</summary>
        public static string MapPath(string path)
        {
            return path.Replace(":", string.Empty).TrimStart('\\', '/');
        }

        /// <summary>Writes the header; returns the AES key, or null without a password.</summary>
        public static byte[] WriteHeader(Stream archive, string password)
        {
            archive.Write(HeaderMagic, 0, HeaderMagic.Length);
            archive.WriteByte(string.IsNullOrEmpty(password) ? (byte)0 : (byte)1);
            if (string.IsNullOrEmpty(password))
            {
                return null;
            }
            byte[] salt = new byte[16];
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(salt);
            }
            byte[] verifier;
            byte[] key = DeriveKey(password, salt, out verifier);
            archive.Write(salt, 0, salt.Length);
            archive.Write(verifier, 0, verifier.Length);
            return key;
        }

        /// <summary>Reads the header; false when the password does not open the archive.</summary>
        public static bool ReadHeader(Stream archive, string password, out byte[] key)
        {
            key = null;
            var reader = new BinaryReader(archive);
            if (!reader.ReadBytes(4).SequenceEqual(HeaderMagic))
            {
                throw new InvalidDataException("not an archive");
            }
            if (reader.ReadByte() == 0)
            {
                return true;
            }
            byte[] salt = reader.ReadBytes(16);
            byte[] stored = reader.ReadBytes(32);
            byte[] verifier;
            key = DeriveKey(password ?? string.Empty, salt, out verifier);
            return stored.SequenceEqual(verifier);
        }

        private static byte[] DeriveKey(string password, byte[] salt, out byte[] verifier)
        {
            using (var kdf = new Rfc2898DeriveBytes(password, salt, 10000))
            {
                byte[] key = kdf.GetBytes(32);
                verifier = kdf.GetBytes(32);
                return key;
            }
        }

        /// <summary>Writes one blob ([IV] + data) at the target's position; returns the CRC-32 of the source.</summary>
        public static uint WriteBlob(Stream source, Stream target, byte[] key, bool compress)
        {
            Stream output = target;
            CryptoStream crypto = null;
            if (key != null)
            {
                Aes aes = Aes.Create();
                aes.Key = key;
                aes.GenerateIV();
                target.Write(aes.IV, 0, aes.IV.Length);
                output = crypto = new CryptoStream(target, aes.CreateEncryptor(), CryptoStreamMode.Write);
            }
            uint crc;
            if (compress)
            {
                using (var deflate = new DeflateStream(output, CompressionMode.Compress, true))
                {
                    crc = CopyWithCrc(source, deflate);
                }
            }
            else
            {
                crc = CopyWithCrc(source, output);
            }
            if (crypto != null)
            {
                crypto.FlushFinalBlock();
            }
            return crc;
        }

        /// <summary>The original bytes of a blob of the given size at the given position.</summary>
        public static Stream OpenBlob(Stream container, long position, long size, byte[] key, bool isCompressed)
        {
            container.Position = position;
            Stream blob = new Slice(container, size);
            if (key != null)
            {
                Aes aes = Aes.Create();
                aes.Key = key;
                byte[] iv = new byte[16];
                blob.Read(iv, 0, iv.Length);
                aes.IV = iv;
                blob = new CryptoStream(blob, aes.CreateDecryptor(), CryptoStreamMode.Read);
            }
            return isCompressed ? new DeflateStream(blob, CompressionMode.Decompress) : blob;
        }

        /// <summary>Copies and returns the CRC-32 of the bytes, continued from the given CRC.</summary>
        public static uint CopyWithCrc(Stream source, Stream target, uint crcBefore = 0)
        {
            byte[] buffer = new byte[81920];
            uint crc = ~crcBefore;
            int read;
            while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
            {
                for (int i = 0; i < read; i++)
                {
                    crc = CrcTable[(crc ^ buffer[i]) & 0xFF] ^ (crc >> 8);
                }
                target.Write(buffer, 0, read);
            }
            return ~crc;
        }

        /// <summary>Copies the stored index file with the given extension out of an archive; "" when there is none.</summary>
        public static string ExtractIndexFile(string archivePath, string extension, string toFolder)
        {
            using (var archive = File.OpenRead(archivePath))
            {
                var reader = new BinaryReader(archive, Encoding.UTF8);
                archive.Seek(-16, SeekOrigin.End);
                int count = reader.ReadInt32();
                long tablePosition = reader.ReadInt64();
                if (!reader.ReadBytes(4).SequenceEqual(TableMagic))
                {
                    return string.Empty;
                }
                archive.Position = tablePosition;
                for (int i = 0; i < count; i++)
                {
                    string name = reader.ReadString();
                    long position = reader.ReadInt64();
                    long size = reader.ReadInt64();
                    if (string.Compare(Path.GetExtension(name), extension, true) == 0)
                    {
                        string path = Path.Combine(toFolder, name);
                        using (var target = File.Create(path))
                        {
                            OpenBlob(archive, position, size, null, false).CopyTo(target);
                        }
                        return path;
                    }
                }
            }
            return string.Empty;
        }

        public static NB_ERROR_CODE ToError(Exception ex)
        {
            if (ex is FileNotFoundException || ex is DirectoryNotFoundException)
            {
                return NB_ERROR_CODE.EC_SOURCE_NOT_AVAILABLE;
            }
            if (ex is UnauthorizedAccessException)
            {
                return NB_ERROR_CODE.EC_ACCESS_DENIED;
            }
            if (ex is CryptographicException || ex is InvalidDataException)
            {
                return NB_ERROR_CODE.EC_INVALID_BACKUP_FILE;
            }
            return Utilities.Common.FileAPI.IsDiskFull(ex) ? NB_ERROR_CODE.EC_NO_ENOUGH_SPACE : NB_ERROR_CODE.EC_IO_ISSUE;
        }

        /// <summary>A read-only window of the given length from the stream's position.</summary>
        private class Slice : Stream
        {
            private readonly Stream _inner;
            private long _left;

            public Slice(Stream inner, long length)
            {
                _inner = inner;
                _left = length;
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                int read = _inner.Read(buffer, offset, (int)Math.Min(count, _left));
                _left -= read;
                return read;
            }

            public override bool CanRead => true;
            public override bool CanSeek => false;
            public override bool CanWrite => false;
            public override long Length => throw new NotSupportedException();
            public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
            public override void Flush() { }
            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
            public override void SetLength(long value) => throw new NotSupportedException();
            public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        }
    }

    /// <summary>Handles of the engine stand-ins, as the native engines hand them out.</summary>
    internal static class EngineHandles<T> where T : class
    {
        private static readonly Dictionary<IntPtr, T> Engines = new Dictionary<IntPtr, T>();
        private static int _lastHandle;

        public static IntPtr Add(T engine)
        {
            lock (Engines)
            {
                var handle = new IntPtr(++_lastHandle);
                Engines[handle] = engine;
                return handle;
            }
        }

        public static T Get(IntPtr handle)
        {
            lock (Engines)
            {
                T engine;
                return Engines.TryGetValue(handle, out engine) ? engine : null;
            }
        }

        public static T Remove(IntPtr handle)
        {
            lock (Engines)
            {
                T engine = Get(handle);
                Engines.Remove(handle);
                return engine;
            }
        }
    }
}
