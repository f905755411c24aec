/*
 * Maps user-supplied extensions to the three supported output formats, builds timestamped result
 * names and collision-free paths, and writes images through a temporary file. NormalizeFormat is
 * the common funnel: FormatIndex and OutputPath both go through it, so anything unrecognised,
 * including null or empty, becomes png. Save only accepts the five listed extensions, and
 * OutputPath always produces one of them.
 */
using System;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Cli
{
    // 出力ヘルパ(フォーマット拡張子・16bitファイル名の採番・アトミック保存)
    internal static class ResultFiles
    {
        // 保存ダイアログの拡張子フィルタ(アプリケーション言語発)
        public static string Filter { get { return "PNG (*.png)|*.png|JPG (*.jpg;*.jpeg)|*.jpg;*.jpeg|" + LANVETIA.App.Locales.Translate("image_tiff16") + " (*.tif;*.tiff)|*.tif;*.tiff"; } }
        // 文字列からフォーマット名へ(既定 png)
        public static string NormalizeFormat(string extension)
        {
            // The leading dot and surrounding spaces are stripped, so " .JPEG" yields "jpg".
            string format = (extension ?? "").Trim().TrimStart('.').ToLowerInvariant();
            if (format == "jpg" || format == "jpeg") return "jpg";
            if (format == "tif" || format == "tiff") return "tif";
            return "png";
        }
        // フォーマット名から拡張子インデックス(0=png 1=jpg 2=tif)
        public static int FormatIndex(string extension)
        {
            string format = NormalizeFormat(extension);
            if (format == "jpg") return 1;
            if (format == "tif") return 2;
            return 0;
        }
        // インデックスから拡張子文字列
        public static string FormatAt(int index)
        {
            // Inverse of FormatIndex; any out-of-range index falls back to png.
            switch (index)
            {
                case 2: return "tif";
                case 1: return "jpg";
                default: return "png";
            }
        }
        // 出力ファイル名: 高速時は WS_F_Dmap_/WS_F_Pmax_、従来は WS_Dmap_/WS_Pmax_
        public static string ResultName(bool fast, int mode, DateTime time)
        {
            // Only MethodDmap2 gives the Dmap_ tag; every other mode is labelled Pmax_. The
            // invariant culture keeps the timestamp digits independent of the user's locale.
            return (fast ? "WS_F_" : "WS_") + (mode == LANVETIA.App.Engine.MethodDmap2 ? "Dmap_" : "Pmax_")
                + time.ToString("yyyyMMdd_HHmmss", System.Globalization.CultureInfo.InvariantCulture);
        }
        // フォーマット既定拡張子付きでファイル名を決定し、同名があれば "name_2.ext" に連番
        public static string OutputPath(string directory, string baseName, string format = "png")
        {
            // The extension comes from NormalizeFormat, so "jpeg" becomes ".jpg". If "run.png"
            // exists the loop tries "run_2.png", then "run_3.png", stopping at the first free
            // name.
            string ext = "." + NormalizeFormat(format);
            string path = Path.Combine(directory, baseName + ext);
            int n = 2;
            while (File.Exists(path))
            {
                path = Path.Combine(directory, baseName + "_" + n.ToString() + ext);
                n++;
            }
            return path;
        }
        // アトミック保存(既存ファイルは入れ替え)
        public static void Save(LANVETIA.App.NativeImage image, string path)
        {
            if (image == null) throw new ArgumentNullException("image");
            // 拡張子を小文字で検査し、PNG/JPG/TIFF 以外での保存を拒否する
            string ext = Path.GetExtension(path).ToLowerInvariant();
            if (ext != ".png" && ext != ".jpg" && ext != ".jpeg" && ext != ".tif" && ext != ".tiff")
                throw new System.ArgumentException("PNG / JPG / TIFF (16-bit)");
            // The temporary file sits in the target's own directory and keeps the target
            // extension, so the following File.Replace or File.Move stays within one folder.
            string tmp = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path)),
                ".ws-save-" + System.Guid.NewGuid().ToString("N") + ext);
            try
            {
                image.Save(tmp);
                // File.Replace needs an existing destination, hence the split; no backup copy is
                // kept.
                if (File.Exists(path)) File.Replace(tmp, path, null);
                else File.Move(tmp, path);
            }
            finally
            {
                // Removes the temporary file when saving or moving failed; after a successful move
                // or replace it no longer exists.
                if (File.Exists(tmp)) File.Delete(tmp);
            }
        }
    }
}
