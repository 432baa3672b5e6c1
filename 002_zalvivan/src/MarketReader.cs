/*
 * Runs an embedded reader executable as a child process and collects its market batches. Start
 * writes the executable to local app data, launches it with redirected streams and sends a fresh
 * token on stdin. A background task then reads each stdout line as an envelope, which must carry
 * that token and a strictly increasing sequence. Validated orders build up under gate until Take
 * hands them over; a read error is kept in Failure unless Stop was called. An instance can be
 * started once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace ZalviVan
{
    /// <summary>
    /// Shape of one stdout line; lowercase names are the JSON keys.
    /// </summary>
    public class MarketEnvelope
    {
        public string token;
        public long sequence;
        public LanleTo.MarketBatch data;
    }

    public sealed class MarketReaderClient : IDisposable
    {
        /// <summary>
        /// Guards pending, latest and failure, which the reader task and callers share.
        /// </summary>
        readonly object gate = new object();
        readonly List<LanleTo.MarketOrder> pending = new List<LanleTo.MarketOrder>();
        Process process;
        Task reader;
        long sequence;
        /// <summary>
        /// token is regenerated on Start; failure holds the last error message of the read loop.
        /// </summary>
        string token, failure;
        bool stopping;
        LanleTo.MarketBatch latest;

        public string Failure { get { lock (gate) return failure; } }
        /// <summary>
        /// HasExited can throw, for example on an unstarted process, and that is treated as not
        /// running.
        /// </summary>
        public bool Running { get { try { return process != null && !process.HasExited; } catch { return false; } } }

        /// <summary>
        /// Copies the "MarketReader" resource to a fixed file and rewrites it only when the
        /// existing file's length or SHA-256 hash differs. Throws if the resource is absent.
        /// </summary>
        static string Extract()
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ZalviVan", "market-0.8.1");
            Directory.CreateDirectory(dir);
            var exe = Path.Combine(dir, "SOLNERA-MarketLive.exe");
            using (var s = typeof(MarketReaderClient).Assembly.GetManifestResourceStream("MarketReader"))
            {
                if (s == null) throw new Exception("Le lecteur Marché n’est pas inclus.");
                using (var m = new MemoryStream())
                {
                    s.CopyTo(m);
                    var bytes = m.ToArray();
                    var same = false;
                    if (File.Exists(exe) && new FileInfo(exe).Length == bytes.Length)
                        using (var sha = System.Security.Cryptography.SHA256.Create())
                            same = sha.ComputeHash(File.ReadAllBytes(exe)).SequenceEqual(sha.ComputeHash(bytes));
                    if (!same) File.WriteAllBytes(exe, bytes);
                }
            }
            return exe;
        }

        public void Start()
        {
            Compliance.RequireNetwork();
            // process is never reset by Stop, so a stopped client cannot start again.
            if (process != null) throw new Exception("Crée une nouvelle lecture avant de redémarrer.");
            token = Guid.NewGuid().ToString("N");
            var exe = Extract();
            var p = new ProcessStartInfo(exe)
            {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true,
                RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8, WorkingDirectory = Path.GetDirectoryName(exe)
            };
            process = Process.Start(p);
            // Lowering the priority is best effort; if it fails, the error is ignored.
            try { process.PriorityClass = ProcessPriorityClass.BelowNormal; } catch { }
            // A local copy so the reader lambda keeps reading this process's streams.
            var current = process;
            // Drains stderr asynchronously so the child cannot stall on a full error pipe; the
            // text is not used.
            var error = current.StandardError.ReadToEndAsync();
            // The first stdin line is {"token":"..."}; every envelope must echo this value.
            current.StandardInput.WriteLine(LanleTo.MarketRules.Json().Serialize(new { token }));
            current.StandardInput.Flush();
            reader = Task.Run(() => {
                try
                {
                    string line;
                    while ((line = current.StandardOutput.ReadLine()) != null)
                    {
                        // A line over 2,000,000 characters ends reading with a failure.
                        if (line.Length > 2000000) throw new Exception("Réponse du lecteur de marché trop longue.");
                        var envelope = LanleTo.MarketRules.Json().Deserialize<MarketEnvelope>(line);
                        // sequence starts at 0, so the first envelope needs 1 or more, and any
                        // replayed or out-of-order line ends reading.
                        if (envelope == null || envelope.token != token || envelope.sequence <= sequence || envelope.data == null)
                            throw new Exception("Réponse du lecteur de marché non vérifiable.");
                        sequence = envelope.sequence;
                        // An "error" message becomes the failure text; "stopped" ends the loop
                        // with no failure.
                        if (envelope.data.type == "error") throw new Exception(envelope.data.message ?? "Lecteur Marché indisponible.");
                        if (envelope.data.type == "stopped") break;
                        LanleTo.MarketRules.Validate(envelope.data);
                        lock (gate)
                        {
                            // If a batch would push pending past Limit, reading stops; rows
                            // already buffered stay available to Take.
                            if (pending.Count + envelope.data.orders.Length > LanleTo.MarketRules.Limit)
                                throw new Exception("Tampon du relevé plein. Les dernières offres reçues sont conservées ; redémarre la lecture.");
                            pending.AddRange(envelope.data.orders);
                            // latest keeps the newest batch's counters and message for Take.
                            latest = envelope.data;
                        }
                    }
                }
                catch (Exception e) { if (!stopping) lock (gate) failure = e.Message; }
            });
        }

        /// <summary>
        /// Returns the newest batch with its orders replaced by every row gathered since the last
        /// call, then clears the buffer. latest is not cleared, so a later call with nothing new
        /// returns the same object with an empty orders array. Returns null before the first batch.
        /// </summary>
        public LanleTo.MarketBatch Take()
        {
            lock (gate)
            {
                if (latest == null) return null;
                var value = latest;
                value.orders = pending.ToArray();
                pending.Clear();
                return value;
            }
        }

        /// <summary>
        /// stopping is set first so errors caused by the shutdown are not reported. The child gets
        /// 3.5 seconds after "stop" before it is killed, and any exception is swallowed.
        /// </summary>
        public void Stop()
        {
            stopping = true;
            var p = process;
            if (p == null) return;
            try
            {
                if (!p.HasExited)
                {
                    p.StandardInput.WriteLine("stop");
                    p.StandardInput.Flush();
                    if (!p.WaitForExit(3500)) { p.Kill(); p.WaitForExit(1000); }
                }
                if (reader != null) reader.Wait(1000);
            }
            catch { }
        }

        public void Dispose()
        {
            Stop();
            if (process != null) { process.Dispose(); process = null; }
        }
    }
}
