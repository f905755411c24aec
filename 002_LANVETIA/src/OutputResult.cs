using System;
using System.IO;
using System.Drawing;
using System.Windows.Forms;
using LANVETIA.Core.Native;
using LANVETIA.Core.Rendering;
using LANVETIA.Core.Domain;
using LANVETIA.Core.Composition;
using LANVETIA.Core.Persistence;
using LANVETIA.Core.Platform.Windows;using App.Appearance;namespace LANVETIA.App{
/// <summary>
/// A produced output file; the list shows only its file name.
/// </summary>
internal sealed
class OutputResult{public string Path;public Point Origin;public Func<string>
StatusText;public override string ToString(){return System.IO.Path.
GetFileName(Path);}}}
