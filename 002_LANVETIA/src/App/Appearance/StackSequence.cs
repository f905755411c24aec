/*
 * Decides whether a set of input files forms one numbered series or a loose bundle, and expands
 * folders and files into a flat list of file paths. HasIrregularNumbering first accepts the set as
 * a series when the supplied timestamps step evenly, and otherwise compares the trailing number in
 * each file name.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace App.Appearance
{
    // ---- WS Batch 入力の番号付き系列判定/列挙 ----
    internal static class StackSequence
    {
        // 番号付きならバッチ(順序番号)、無番号・単発ならバンドル(無相関)
        internal static bool HasIrregularNumbering(IList<string> files, IList<long> ticks)
        {
            // Fewer than three files never count as irregular, since two points always give a
            // constant step.
            if (files.Count < 3) return false;
            // 全て同一タイムスタンプ(ダウンロード時刻が揃った等)は順序判定を捨てる
            bool evenlySpaced = ticks.Count == files.Count;
            // Timestamps qualify only when there is one per file and every gap equals the first
            // non-zero gap, e.g. 100, 200, 300; such a set is treated as an ordered series without
            // looking at names.
            long stepTicks = evenlySpaced ? ticks[1] - ticks[0] : 0;
            evenlySpaced &= stepTicks != 0;
            for (int k = 2; evenlySpaced && k < ticks.Count; k++) evenlySpaced = (ticks[k] - ticks[k - 1] == stepTicks);
            if (evenlySpaced) return false;

            decimal prev = 0; decimal step = 0; string stem = null;
            for (int k = 0; k < files.Count; k++)
            {
                // The lazy prefix and the trailing \D* make group 2 the last run of digits:
                // "img_010" gives prefix "img_", number 10 and an empty suffix.
                Match m = Regex.Match(Path.GetFileNameWithoutExtension(files[k]), @"^(.*?)(\d+)(\D*)$");
                decimal value;
                if (!m.Success || !decimal.TryParse(m.Groups[2].Value, out value)) return true;
                string signature = m.Groups[1].Value + "#" + m.Groups[3].Value;
                if (k == 0) { stem = signature; }
                else
                {
                    // Names must share prefix and suffix ignoring case, and the numbers must move
                    // by one fixed non-zero step: 1,3,5 passes, while 1,2,4 or 5,5,5 returns true.
                    if (!string.Equals(stem, signature, StringComparison.OrdinalIgnoreCase)) return true;
                    decimal currentStep = value - prev;
                    if (k == 1) step = currentStep;
                    if (currentStep != step || step == decimal.Zero) return true;
                }
                prev = value;
            }
            return false; // 公差一定の番号付き系列
        }

        // フォルダ/ファイルをファイル一覧へ展開
        internal static List<string> CollectDistinctFiles(IEnumerable<string> paths)
        {
            List<string> list = new List<string>();
            foreach (string p in paths)
            {
                // Folders contribute only their top-level files; paths that are neither a folder
                // nor a file are skipped.
                if (Directory.Exists(p)) list.AddRange(Directory.EnumerateFiles(p));
                else if (File.Exists(p)) list.Add(p);
            }
            // Duplicates are removed ignoring case, keeping the first occurrence.
            return list.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }
    }
}
