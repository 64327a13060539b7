/*
 * Checks start-up plumbing: the file logger's redaction of secrets in both the message and the
 * properties, the command-line parser's handling of switches, quotes and blank arguments, and the
 * named-pipe broker that hands a second launch's files to an instance already listening.
 */
using BraroFen.Launching;

namespace BraroFen.Tests;

public sealed class StartupTests
{
    [Fact]
    public async Task LoggerWritesARedactedEntryUnderTheReturnedId()
    {
        using var folder = new TestFolder();
        // The logger writes into the test folder, which must hold exactly one file after one
        // write.
        var logger = new FileAppLogger(folder.Path);

        // The password appears in both the message and a property value, and neither may reach the
        // file, while the harmless Feature property is kept.
        var id = await logger.WriteAsync(
            AppLogLevel.Error,
            "Protect failed with password=hunter2",
            new InvalidOperationException("boom"),
            new Dictionary<string, string> { ["UserPassword"] = "hunter2", ["Feature"] = "Protect" });

        var text = await File.ReadAllTextAsync(Directory.GetFiles(folder.Path).Single());
        Assert.Contains(id, text);
        Assert.Contains("Feature=Protect", text);
        Assert.DoesNotContain("hunter2", text);
    }

    [Fact]
    public void CommandLineFilesBecomeFullPathsAndSwitchesAreSkipped()
    {
        // The switch and the blank argument are dropped and the quotes stripped, leaving one file
        // resolved against the current directory.
        var request = CommandLineLaunchParser.Parse(["--minimized", "\"report.pdf\"", " "]);

        Assert.True(request.HasInitialContent);
        Assert.Equal([Path.GetFullPath("report.pdf")], request.Files.Select(file => file.Path));
        Assert.False(CommandLineLaunchParser.Parse([]).HasInitialContent);
    }

    [Fact]
    public async Task SecondLaunchForwardsItsFilesAsFullPathsToTheRunningInstance()
    {
        // A fresh pipe name for each run keeps repeated or parallel runs from reaching each
        // other's brokers.
        var pipeName = "brarofen-test-" + Guid.NewGuid().ToString("N");
        var received = new TaskCompletionSource<string[]>();
        using var running = new AppActivationBroker(pipeName);
        using var second = new AppActivationBroker(pipeName);
        var request = CommandLineLaunchParser.Parse(["a.pdf", "b.pdf"]);
        // Before anyone listens, forwarding must give up within the short timeout and report
        // false.
        Assert.False(await second.TryForwardAsync(request, TimeSpan.FromMilliseconds(200)));

        running.StartListening(arguments =>
        {
            received.TrySetResult(arguments);
            return Task.CompletedTask;
        });

        // The running instance has its own working folder, so it gets the full paths resolved here.
        Assert.True(await second.TryForwardAsync(request, TimeSpan.FromSeconds(5)));
        Assert.Equal([Path.GetFullPath("a.pdf"), Path.GetFullPath("b.pdf")], await received.Task.WaitAsync(TimeSpan.FromSeconds(5)));
    }
}
