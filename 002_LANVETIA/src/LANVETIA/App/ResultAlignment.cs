using System;
using System.Drawing;
using System.IO;
using System.Linq;

namespace LANVETIA.App
{
    /// <summary>
    /// Carries a rendered result's alignment to the retouch: which frames it was stacked from, as
    /// they were on disk, and its reference frame. The engine reports no per-frame transform, so
    /// the frames count as registered in place and the result's origin places them.
    /// </summary>
    internal sealed class ResultAlignment
    {
        /// <summary>
        /// A file as it was read: full path, length and last write time. Unchanged is false once
        /// any of them differs or the file is gone.
        /// </summary>
        internal sealed class InputIdentity
        {
            public readonly string Path;
            private readonly long _length;
            private readonly DateTime _written;
            public InputIdentity(string path)
            {
                Path = System.IO.Path.GetFullPath(path);
                var info = new FileInfo(Path);
                _length = info.Exists ? info.Length : -1;
                _written = info.Exists ? info.LastWriteTimeUtc : DateTime.MinValue;
            }
            public bool Unchanged()
            {
                var info = new FileInfo(Path);
                return _length >= 0 && info.Exists && info.Length == _length && info.LastWriteTimeUtc == _written;
            }
            public bool SameFile(string path)
            {
                return string.Equals(Path, System.IO.Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase);
            }
        }

        private readonly InputIdentity[] _inputs;
        public readonly int ReferenceIndex;

        private ResultAlignment(InputIdentity[] inputs, int referenceIndex)
        {
            _inputs = inputs;
            ReferenceIndex = referenceIndex;
        }

        /// <summary>
        /// Records the stack before the engine reads it, so a frame edited during or after the
        /// render is caught when it is used as a retouch source.
        /// </summary>
        public static InputIdentity[] CaptureInputs(string[] paths)
        {
            return paths.Select(p => new InputIdentity(p)).ToArray();
        }

        public static ResultAlignment FromJob(IntPtr job, InputIdentity[] inputs, int referenceIndex)
        {
            if (job == IntPtr.Zero || inputs == null || inputs.Length == 0) return null;
            return new ResultAlignment(inputs, Math.Max(0, Math.Min(inputs.Length - 1, referenceIndex)));
        }

        /// <summary>
        /// A stack frame of this result, placed in the result's origin and size. A frame that was
        /// not stacked into it is unrelated; one that changed or cannot be read is refused.
        /// </summary>
        public NativeImage LoadFrame(string path, Point origin, Size size)
        {
            InputIdentity input = _inputs.FirstOrDefault(i => i.SameFile(path));
            if (input == null) throw new IOException(Locales.Translate("retouch_source_unrelated"));
            if (!input.Unchanged()) throw new IOException(Locales.Translate("retouch_source_changed"));
            NativeImage frame;
            try { frame = NativeImage.Open(input.Path); }
            catch (IOException) { throw new IOException(Locales.Translate("retouch_source_changed")); }
            using (frame)
            {
                if (!input.Unchanged()) throw new IOException(Locales.Translate("retouch_source_changed"));
                return frame.Transform(new double[] { 1, 0, origin.X, 0, 1, origin.Y }, size);
            }
        }

        /// <summary>
        /// An earlier result, moved by the difference of the two origins. It must come from at
        /// least one of the same frames.
        /// </summary>
        public NativeImage LoadResult(OutputResult entry, Point origin, Size size)
        {
            ResultAlignment other = entry.Alignment;
            if (other == null || !other._inputs.Any(i => _inputs.Any(j => j.SameFile(i.Path))))
                throw new IOException(Locales.Translate("retouch_source_unrelated"));
            using (NativeImage result = NativeImage.Open(entry.Path))
                return result.Transform(new double[] { 1, 0, origin.X - entry.Origin.X, 0, 1, origin.Y - entry.Origin.Y }, size);
        }
    }
}
