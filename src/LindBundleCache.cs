/*
 * Loads an asset bundle from a caller-supplied stream and keeps a recompressed copy on disk, named
 * after the expected SHA-256 of the packed data, for later runs. Load is a coroutine that first
 * tries that cached file. On a miss it copies the stream into a uniquely named staging file while
 * hashing it, and only on a hash match does it recompress into a pending file, move that onto the
 * cache path and load it. Every failed step records Warning and falls through to loading straight
 * from the stream. OpenOutput, Copy and FinishOutput share the output stream and digest, so they
 * must run in that order.
 */
using System;
using System.IO;
using System.Collections;
using System.Security.Cryptography;
using UnityEngine;

namespace IxbeNor {
    public sealed class LindBundleCache {
        /// <summary>
        /// Names the cache file and is compared with the lowercase hex digest of the copied stream;
        /// ContentCRC is passed to every load and recompress call.
        /// </summary>
        public const string PackedSHA256 = "da2bde4e3a0ad58b946e2a9147aadbd49ccf68e3d6157e7beeb9dc9ced28b593";
        public const uint ContentCRC = 0x9EA2B987;
        public AssetBundle Bundle { get; private set; }
        /// <summary>
        /// When Load runs to completion with a non-null source, exactly one of CacheHit, Rebuilt
        /// and UsedFallback ends up true; UsedFallback is set even if the direct load then produces
        /// no bundle.
        /// </summary>
        public bool CacheHit { get; private set; }
        public bool Rebuilt { get; private set; }
        public bool UsedFallback { get; private set; }
        /// <summary>
        /// Holds only the most recent failure message, because later failures overwrite earlier
        /// ones.
        /// </summary>
        public string Warning { get; private set; }
        public string CachePath { get; private set; }
        /// <summary>
        /// packedPath receives the raw copy and pendingPath the recompressed output before commit;
        /// the GUID suffix gives each instance its own staging files in a shared directory.
        /// </summary>
        private string packedPath, pendingPath;
        private FileStream output;
        private SHA256 digest;

        /// <summary>
        /// Returns false when the directory cannot be created, which makes Load skip every cache
        /// step and go straight to the direct load.
        /// </summary>
        private bool Prepare(string directory) {
            try {
                Directory.CreateDirectory(directory);
                CachePath = Path.Combine(directory, PackedSHA256 + ".bundle");
                string unique = Guid.NewGuid().ToString("N");
                packedPath = Path.Combine(directory, PackedSHA256 + "." + unique + ".packed");
                pendingPath = Path.Combine(directory, PackedSHA256 + "." + unique + ".pending");
                return true;
            } catch (Exception error) { Warning = "Model cache unavailable: " + error.Message; return false; }
        }
        private bool OpenOutput(Stream source) {
            try {
                // Rewinds so the whole stream is copied whatever its current position; CreateNew
                // makes the open fail rather than overwrite an existing staging file.
                source.Position = 0L;
                output = new FileStream(packedPath, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                digest = SHA256.Create();
                return true;
            } catch (Exception error) { Warning = "Model cache staging failed: " + error.Message; CloseOutput(); return false; }
        }
        /// <summary>
        /// Returns the number of bytes read, 0 at end of stream, or -1 on failure; each chunk is
        /// both written and hashed, so the digest covers exactly the bytes on disk.
        /// </summary>
        private int Copy(Stream source, byte[] buffer) {
            try {
                int count = source.Read(buffer, 0, buffer.Length);
                if (count > 0) {
                    output.Write(buffer, 0, count);
                    digest.TransformBlock(buffer, 0, count, buffer, 0);
                }
                return count;
            } catch (Exception error) { Warning = "Model cache write failed: " + error.Message; return -1; }
        }
        /// <summary>
        /// The finally block closes the output on every path, so the packed file is complete and
        /// released before Recompress reads it.
        /// </summary>
        private bool FinishOutput() {
            try {
                // An empty final block closes a hash that was fed chunk by chunk through
                // TransformBlock; digest.Hash is only available after this call.
                digest.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
                string observed = BitConverter.ToString(digest.Hash).Replace("-", "").ToLowerInvariant();
                if (observed != PackedSHA256) { Warning = "Embedded model checksum differs; loading directly."; return false; }
                return true;
            } catch (Exception error) { Warning = "Model checksum verification failed: " + error.Message; return false; }
            finally { CloseOutput(); }
        }
        /// <summary>
        /// Fields are set to null, so a repeated call does nothing.
        /// </summary>
        private void CloseOutput() { output?.Dispose(); output = null; digest?.Dispose(); digest = null; }
        /// <summary>
        /// Deletes only this instance's two staging files and leaves the committed cache file;
        /// delete errors are ignored so cleanup inside Load's finally cannot throw.
        /// </summary>
        private void RemoveOwnedTemporaryFiles() {
            CloseOutput();
            foreach (string path in new[] { packedPath, pendingPath }) {
                if (string.IsNullOrEmpty(path)) continue;
                try { if (File.Exists(path)) File.Delete(path); } catch (Exception) { }
            }
        }
        /// <summary>
        /// The old cache file is deleted before the move, so a failed move leaves no cache file at
        /// all and Load falls back to the direct load.
        /// </summary>
        private bool Commit() {
            try {
                if (File.Exists(CachePath)) File.Delete(CachePath);
                File.Move(pendingPath, CachePath);
                return true;
            } catch (Exception error) { Warning = "Model cache commit failed: " + error.Message; return false; }
        }
        /// <summary>
        /// These helpers catch their own exceptions and return null because C# forbids yield return
        /// inside a try that has a catch clause, so Load can only use try/finally.
        /// </summary>
        private AssetBundleCreateRequest LoadFile() {
            try { return AssetBundle.LoadFromFileAsync(CachePath, ContentCRC); }
            catch (Exception error) { Warning = "Model cache load failed: " + error.Message; return null; }
        }
        private AssetBundleRecompressOperation Recompress() {
            try { return AssetBundle.RecompressAssetBundleAsync(packedPath, pendingPath, BuildCompression.LZ4Runtime, ContentCRC); }
            catch (Exception error) { Warning = "Model cache conversion failed: " + error.Message; return null; }
        }
        private AssetBundleCreateRequest LoadDirect(Stream source) {
            try { source.Position = 0L; return AssetBundle.LoadFromStreamAsync(source, ContentCRC); }
            catch (Exception error) { Warning = "Direct model load failed: " + error.Message; return null; }
        }

        /// <summary>
        /// Temporary files are removed in the finally block once the coroutine finishes or is
        /// disposed.
        /// </summary>
        public IEnumerator Load(Stream source, string directory) {
            // A null source ends the coroutine before the try block, leaving every flag false.
            if (source == null) { Warning = "Missing embedded models."; yield break; }
            try {
                if (Prepare(directory)) {
                    if (File.Exists(CachePath)) {
                        AssetBundleCreateRequest warm = LoadFile();
                        if (warm != null) {
                            yield return warm;
                            // A null bundle from an existing cache file, such as one failing the
                            // CRC check, falls through to a rebuild that replaces the file.
                            if (warm.assetBundle) { Bundle = warm.assetBundle; CacheHit = true; yield break; }
                        }
                    }
                    bool staged = OpenOutput(source);
                    if (staged) {
                        // Copies in 2 MiB chunks with one yield per chunk; a 9 MiB stream read in
                        // full chunks yields after each of five data reads, and a sixth read
                        // returns 0.
                        byte[] buffer = new byte[2 * 1024 * 1024];
                        while (true) {
                            int count = Copy(source, buffer);
                            if (count < 0) { staged = false; break; }
                            if (count == 0) break;
                            yield return null;
                        }
                        // After a copy failure the output is still open and must be closed here;
                        // on success FinishOutput closes it.
                        if (staged) staged = FinishOutput(); else CloseOutput();
                    }
                    if (staged) {
                        AssetBundleRecompressOperation convert = Recompress();
                        if (convert != null) {
                            yield return convert;
                            // The warning is set here only for a failed conversion, because Commit
                            // records its own failure message.
                            if (convert.success && Commit()) {
                                AssetBundleCreateRequest warm = LoadFile();
                                if (warm != null) {
                                    yield return warm;
                                    if (warm.assetBundle) { Bundle = warm.assetBundle; Rebuilt = true; yield break; }
                                }
                            } else if (!convert.success) Warning = "Model cache conversion did not complete: " + convert.humanReadableResult;
                        }
                    }
                }
                // Reached from every failure path, including a cache file that was rebuilt and
                // committed but then fails to load.
                UsedFallback = true;
                AssetBundleCreateRequest direct = LoadDirect(source);
                // Bundle stays null if the direct load also fails.
                if (direct != null) { yield return direct; Bundle = direct.assetBundle; }
            } finally { RemoveOwnedTemporaryFiles(); }
        }
    }
}
