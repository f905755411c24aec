/*
 * Decides whether a list of files follows a regular numbered sequence, and gathers file paths from
 * a mix of files and folders. HasIrregularNumbering first accepts timestamps that rise by one
 * constant non-zero step. Failing that, it requires every file name to end in a number, with the
 * same text around that number in every name, and the numbers to rise or fall by one constant
 * non-zero step. CollectFiles takes only the top-level files of each folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
namespace Cli {
  internal static class FileSequenceHelper {
    internal static bool HasIrregularNumbering(IList<string> files, IList<long> stamps) {
      if (files.Count < 3) return false;
      bool even = stamps.Count == files.Count;
      long step = even ? (stamps[1]-stamps[0]) : 0;
      even &= step!=0;
      for (int i=2; even && i < stamps.Count; i++) even = stamps[i] - stamps[i-1] == step;
      if (even) return false;
      decimal last=0, delta=0; string pattern=null;
      for (int i=0; i < files.Count; i++) {
        // Splits the name into the shortest prefix, the last run of digits and a non-digit tail,
        // so "img_007b" gives "img_", "007" and "b".
        Match match = Regex.Match(Path.GetFileNameWithoutExtension(files[i]), @"^(.*?)(\d+)(\D*)$");
        decimal number;
        if (!match.Success || !decimal.TryParse(match.Groups[2].Value, out number)) return true;
        string current = match.Groups[1].Value + "#" + match.Groups[3].Value;
        if (i==0) pattern=current; else {
          if (!string.Equals(pattern,current,StringComparison.OrdinalIgnoreCase)) return true;
          decimal diff = number-last; if (i==1) delta=diff;
          // Names numbered 1, 2, 4 fail here: delta is 1 and the third diff is 2; repeated numbers
          // give a zero delta and also count as irregular.
          if (diff != delta || delta==0) return true;
        }
        last=number;
      }
      return false;
    }
    internal static List<string> CollectFiles(IEnumerable<string> paths) {
      var result = new List<string>();
      foreach (string path in paths) {
        if (Directory.Exists(path)) result.AddRange(Directory.EnumerateFiles(path));
        else if (File.Exists(path)) result.Add(path);
      }
      // Paths that differ only in letter case count as one.
      return result.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }
  }
}
