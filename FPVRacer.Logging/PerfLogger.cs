/*
 * Writes one CSV row per logged frame with simulation time, frame time, frame rate, physics
 * substep count and the generation-0 garbage collections since the previous row. StartSession
 * opens the given path, LogFrame buffers rows and writes them every 250 frames, and EndSession
 * flushes and closes the file. File errors close the writer without a report, after which every
 * call does nothing.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security;
using System.Text;
using UnityEngine;

namespace FPVRacer.Logging
{
    // Leichtgewichtige Frame-Zeitreihe für Performance-Analysen.
    public sealed class PerfLogger
    {
        private StreamWriter writer;
        private readonly StringBuilder buffer = new StringBuilder(64 * 1024);
        private int samples;
        private int lastGcCount;
        public bool IsActive => writer != null;
        public string CurrentPath { get; private set; }

        public void StartSession(string targetPath)
        {
            // Any earlier session is flushed and closed first.
            EndSession();
            buffer.Clear();
            samples = 0;
            // This baseline makes the first row count only the collections since the session
            // started.
            lastGcCount = GC.CollectionCount(0);
            try
            {
                string dir = Path.GetDirectoryName(targetPath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                CurrentPath = targetPath;
                // FileMode.Create overwrites an existing file at the path.
                writer = new StreamWriter(
                    new FileStream(CurrentPath, FileMode.Create, FileAccess.Write, FileShare.Read),
                    new UTF8Encoding(false), 32768);
                writer.WriteLine("frame,time_s,frame_dt_ms,fps,substeps,gc0_delta");
                writer.Flush();
            }
            catch (Exception ex) when (IsFileError(ex))
            {
                // A failure to open is not reported; IsActive simply stays false.
                CloseWriter();
            }
        }

        public void LogFrame(float simTime, float frameDt, int substeps)
        {
            if (!IsActive) return;
            int gc = GC.CollectionCount(0);
            int gcDelta = gc - lastGcCount;
            lastGcCount = gc;
            buffer.Append(samples.ToString(CultureInfo.InvariantCulture));
            Add(simTime);
            Add(frameDt * 1000.0);
            // A frame time of 0.016 s gives 16 ms and 62.5 fps; a zero frame time writes 0 instead
            // of dividing.
            Add(frameDt > 0 ? 1.0 / frameDt : 0);
            buffer.Append(',');
            // Integer columns are appended directly so they carry no decimal places.
            buffer.Append(substeps.ToString(CultureInfo.InvariantCulture));
            buffer.Append(',');
            buffer.Append(gcDelta.ToString(CultureInfo.InvariantCulture));
            buffer.Append('\n');
            samples++;
            if (samples % 250 == 0) Flush();
        }

        private void Add(double value)
        {
            buffer.Append(',');
            buffer.Append(value.ToString("F4", CultureInfo.InvariantCulture));
        }

        public void Flush()
        {
            if (!IsActive) return;
            try
            {
                writer.Write(buffer.ToString());
                writer.Flush();
                buffer.Clear();
            }
            catch (Exception ex) when (IsFileError(ex))
            {
                // A failed write ends recording and drops the buffered rows.
                CloseWriter();
            }
        }

        public void EndSession()
        {
            if (!IsActive) return;
            Flush();
            // Flush may have closed the writer after a failure, so the check is repeated.
            if (!IsActive) return;
            // Disposal errors are ignored, and the writer is cleared either way.
            try { writer.Dispose(); }
            catch (Exception ex) when (IsFileError(ex)) { }
            writer = null;
        }

        private static bool IsFileError(Exception ex)
        {
            return ex is IOException || ex is UnauthorizedAccessException ||
                ex is SecurityException || ex is ArgumentException || ex is NotSupportedException;
        }

        private void CloseWriter()
        {
            try { writer?.Dispose(); }
            catch (Exception ex) when (IsFileError(ex)) { }
            writer = null;
            buffer.Clear();
        }
    }
}
