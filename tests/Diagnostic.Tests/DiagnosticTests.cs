/*
 * Starts Diagnostic.exe as a child process with redirected input and output, then checks both what
 * it prints and the report file it names. One test runs it with no arguments and reads the whole
 * report. A theory runs single probes, pairing each with its expected exit code and output line.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

// Runs out/Diagnostic.exe as its users do (Process.Start of a managed exe runs it under Mono).
public class DiagnosticTests {
    private static readonly string Exe=Path.Combine(Path.GetDirectoryName(typeof(DiagnosticTests).Assembly.Location),"Diagnostic.exe");
    /// <summary>
    /// One empty line is sent and input closed, so a final "Press Enter" wait returns at once.
    /// Output is read to the end before WaitForExit, because waiting first could block once the
    /// child fills the output pipe. The 120 s limit makes the test fail instead of hanging.
    /// </summary>
    private static int Run(string arguments,out string output) {
        using(Process process=Process.Start(new ProcessStartInfo(Exe,arguments){UseShellExecute=false,RedirectStandardInput=true,RedirectStandardOutput=true})){
            process.StandardInput.WriteLine();process.StandardInput.Close();
            output=process.StandardOutput.ReadToEnd();
            Assert.True(process.WaitForExit(120000));
            return process.ExitCode;
        }
    }

    [Fact]
    public void ReportHasASectionPerCheckAndTheEngineLines() {
        int exit=Run("",out string output);
        string path=Regex.Match(output,"Report: (.+)").Groups[1].Value.Trim();
        Assert.True(File.Exists(path),output);
        string report=File.ReadAllText(path);File.Delete(path);
        Assert.Contains("Press Enter to close.",output);
        Assert.Equal(19,Regex.Matches(report,"^--- .+ ---",RegexOptions.Multiline).Count);
        Assert.Matches(@"--- LANVETIA\.Engine\.dll ---\s+LOAD OK: \S+LANVETIA\.Engine\.dll",report);
        Assert.Matches(@"--- --device ---\s+LOAD OK: .+\s+ENGINE DEVICE: \S.*\s+exit=0 ",report);
        Assert.Matches(@"--- msvcp140\.dll ---\s+NOT FOUND: .+\s+exit=2 ",report);
        Assert.Equal(1,exit);
    }

    [Theory]
    [InlineData("--device",0,"ENGINE DEVICE: ")]
    [InlineData("nosuch.dll",2,"NOT FOUND: ")]
    [InlineData("Diagnostic.exe.config",3,"LOAD FAILED: ")]
    public void ProbeReportsItsCheckAndExitCode(string name,int expected,string line) {
        int exit=Run("--probe "+name,out string output);
        Assert.Contains(line,output);
        Assert.Equal(expected,exit);
    }
}
