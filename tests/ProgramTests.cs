using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

/// <summary>
/// Runs the built program as a process in a folder of its own, as the calling system does, against
/// the gateway stand-in, and reads its output file.
/// </summary>
public class ProgramTests
{
    static readonly string url = StartGateway();
    /// <summary>
    /// workingDirectory stays null unless a test sets it. Run then uses folder as the working
    /// directory.
    /// </summary>
    string folder = Directory.CreateTempSubdirectory().FullName, workingDirectory;
    int exitCode;

    static string StartGateway()
    {
        TcpListener free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        int port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        new Stubs.Gateway(port, "pk", "sk");
        return "url=http://127.0.0.1:" + port + "/rest/v1/";
    }

    Dictionary<string, string> Run(params string[] args)
    {
        // Output is always read from folder. A test that sets a different workingDirectory must
        // therefore pass path= set to folder.
        ProcessStartInfo start = new ProcessStartInfo("dotnet") { WorkingDirectory = workingDirectory ?? folder, RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "tornevia.dll"));
        args.ToList().ForEach(start.ArgumentList.Add);
        using (Process process = Process.Start(start))
        {
            // Reading stdout to the end before WaitForExit keeps a full output pipe from blocking
            // the child process.
            process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            exitCode = process.ExitCode;
        }
        // The key is the text before the first '=', and the value is everything after it. For
        // example, "Message=a=b" gives Message and "a=b". A duplicate key makes ToDictionary
        // throw.
        return File.ReadAllLines(Path.Combine(folder, "sp-response.txt")).ToDictionary(l => l.Split('=')[0], l => l.Substring(l.IndexOf('=') + 1));
    }

    // Later arguments override earlier ones.
    Dictionary<string, string> Gateway(params string[] args)
    {
        return Run(new[] { url, "secret_key=sk" }.Concat(args).ToArray());
    }

    Dictionary<string, string> Charge(string txtype, params string[] args)
    {
        return Gateway(new[] { "txtype=" + txtype, "publish_key=pk", "card=4564710000000004", "expiry_month=02", "expiry_year=99", "cvv=847", "card_name=Test", "merchant=TEST", "amount=10.00" }.Concat(args).ToArray());
    }

    void AssertError(string errorId, string message, Dictionary<string, string> output)
    {
        Assert.NotEqual(0, exitCode);
        Assert.Equal("ERROR", output["Status"]);
        Assert.Equal(errorId, output["ErrorID"]);
        Assert.Contains(message, output["Message"]);
    }

    [Fact]
    public void MissingSecretKeyIsLoggedAndReportedInPath()
    {
        // The program runs outside folder, so the log and the response file can only reach folder
        // through path.
        workingDirectory = Directory.CreateTempSubdirectory().FullName;
        Dictionary<string, string> output = Run("txtype=payment", "path=" + folder);
        AssertError("3", "secret_key", output);
        Assert.Contains(output["Message"], File.ReadAllText(Path.Combine(folder, "payway.txt")));
    }

    [Fact]
    public void ParameterFaultsNameTheParameter()
    {
        // The three cases are a missing txtype, an unknown name, and an argument with no '='. Each
        // message must name the parameter.
        AssertError("3", "txtype", Run("secret_key=x"));
        AssertError("3", "colour", Run("txtype=payment", "secret_key=x", "colour=red"));
        AssertError("3", "cvv", Run("txtype=payment", "secret_key=x", "cvv"));
    }

    [Fact]
    public void PaymentIsApproved()
    {
        Dictionary<string, string> output = Charge("payment");
        Assert.Equal(0, exitCode);
        Assert.Equal("approved", output["Status"]);
        Assert.Equal("00", output["StatusID"]);
        Assert.NotEqual("0", output["TxID"]);
    }

    [Fact]
    public void PreAuthIsCaptured()
    {
        Dictionary<string, string> preAuth = Charge("preAuth");
        Assert.Equal("approved", preAuth["Status"]);
        Assert.Equal("approved", Gateway("txtype=capture", "txid=" + preAuth["TxID"], "amount=10.00")["Status"]);
    }

    [Fact]
    public void PaymentIsPartlyRefunded()
    {
        // 4.00 of the 10.00 payment leaves 6.00 still refundable.
        Assert.Equal("approved", Gateway("txtype=refund", "txid=" + Charge("payment")["TxID"], "amount=4.00")["Status"]);
    }

    [Fact]
    public void PaymentIsVoided()
    {
        string txid = Charge("payment")["TxID"];
        Dictionary<string, string> output = Gateway("txtype=void", "txid=" + txid);
        Assert.Equal("voided", output["Status"]);
        Assert.Equal(txid, output["TxID"]);
    }

    [Fact]
    public void GatewayErrorsAreReportedWithErrorId0()
    {
        // The wrong publishable key fails at the token call, and the wrong secret key fails at the
        // transaction call.
        AssertError("0", "Invalid API key", Charge("payment", "publish_key=wrong"));
        AssertError("0", "Invalid card number", Charge("payment", "card=4564710000000005"));
        AssertError("0", "Invalid API key", Charge("payment", "secret_key=wrong"));
        // Nothing listens on port 1, so txid=1 is never looked up.
        AssertError("0", "Connection refused", Gateway("txtype=void", "txid=1", "url=http://127.0.0.1:1/rest/v1/"));
        // The path /none/v1/ is outside the listener's prefix, so HttpListener answers 404 by
        // itself.
        AssertError("0", "Not Found", Gateway("txtype=void", "txid=1", url.Replace("rest", "none")));
        // 10.01 is above the 10.00 payment, the most that can be refunded.
        AssertError("0", "Amount is above what is left to refund", Gateway("txtype=refund", "txid=" + Charge("payment")["TxID"], "amount=10.01"));
    }
}
