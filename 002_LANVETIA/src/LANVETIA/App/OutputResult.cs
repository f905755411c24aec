/*
 * Holds one output file's path, origin, alignment and deferred status text, and shows only the
 * file name.
 */
using System;
using System.IO;
using System.Drawing;
using System.Windows.Forms;
using App.Appearance;namespace LANVETIA.App{
internal sealed
class OutputResult{public string Path;public Point Origin;public ResultAlignment Alignment;public Func<string>
StatusText;public override string ToString(){return System.IO.Path.
GetFileName(Path);}}}
