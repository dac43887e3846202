/*
 * Runs the setup scripts through the bundled PowerShell against a temporary data folder. xUnit
 * builds a new instance for each test, so the constructor points the settings at a fresh folder
 * and Dispose deletes it. Run and Said start a script directly, and Said parses the JSON the
 * script prints on its last line. Job passes secrets through environment variables and runs
 * through JobRunner, the way setup does. Each test first prepares targets.json or rclone files,
 * then checks what the scripts wrote.
 */
using System.Text.Json;
using Avalonia.Headless.XUnit;
using DalmeVia.Core;
using Xunit;

namespace DalmeVia.Tests;

/// <summary>The SETUP steps' scripts, run the program's way on made-up input in a data folder of their own.</summary>
[Collection("DataFolder")]
public sealed class StepTests : IDisposable
{
    /// <summary>
    /// One folder per test instance.
    /// </summary>
    readonly string _data = Directory.CreateTempSubdirectory("steps-").FullName;
    /// <summary>
    /// The user's ~/.ssh folder, where new client keys are written.
    /// </summary>
    static readonly string Ssh = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ssh");

    public StepTests() => Settings.Current.DataFolder = _data;
    public void Dispose() => Directory.Delete(_data, true);

    /// <summary>
    /// Joins path parts under this test's data folder.
    /// </summary>
    string Data(params string[] parts) => Path.Combine([_data, .. parts]);

    void Targets(string json)
    {
        Directory.CreateDirectory(Data("Tunnel", "RemoteDesktop", "config"));
        File.WriteAllText(Targets_, json);
    }

    /// <summary>
    /// The path where the scripts read targets.json inside the data folder.
    /// </summary>
    string Targets_ => Data("Tunnel", "RemoteDesktop", "config", "targets.json");

    static (int Code, string Output) Run(string script, params string[] args) =>
        Scripts.Capture(Path.Combine("Engine", "Scripts", script), args, true);

    static JsonElement Said(string script, params string[] args)
    {
        var (code, output) = Run(script, args);
        Assert.Equal(0, code);
        // Only the last line is parsed, so progress lines printed before the JSON are ignored. A
        // script that ends on a line that is not JSON makes the parse throw.
        return JsonDocument.Parse(output.Trim().Split('\n')[^1]).RootElement;
    }

    /// <summary>A script job with its secrets in the environment, as RunSetup queues it.</summary>
    static async Task<int> Job(string script, Dictionary<string, string> env, params string[] args)
    {
        var job = Scripts.Job("T", Path.Combine("Engine", "Scripts", script), args, false, false)!;
        foreach (var (key, value) in env) job.Env[key] = value;
        // The job's exit code comes back from JobRunner.Run, with no cancellation.
        return await JobRunner.Run(job, CancellationToken.None);
    }

    [Fact]
    public void AddressesMergeIntoTargetsAndTheAnswerFileGoes()
    {
        // base already has a description, and second has only a LAN address.
        Targets("""{"base":{"lan":"10.0.0.1","desc":"стол"},"second":{"lan":"1.2.3.4"}}""");
        var answers = Data("answers.json");
        File.WriteAllText(answers, """{"rows":{"base":{"address":" 127.0.0.1 ","user":"me","sshPort":"2222"},"second":{"address":"vps.example","user":"root","sshPort":"ssh"}},"second":{"sshHost":"second-vps"},"server":{"cloudflaredHost":"cf.example"}}""");
        Assert.Equal(0, Run("Set-Targets.ps1", "-AnswerFile", answers).Code);
        // The answer file is expected to be removed once it has been merged.
        Assert.False(File.Exists(answers));
        var t = Core.Targets.Read().ToDictionary(x => x.Key);
        // The description written before the merge survives it.
        Assert.Equal(("127.0.0.1", "me", 2222, "стол"), (t["base"].Lan, t["base"].User, t["base"].SshPort, t["base"].Desc));
        // second's address lands in Host while its earlier LAN address stays, and SshHost comes
        // from the answer's own second section.
        Assert.Equal(("vps.example", "1.2.3.4", 22, "second-vps"), (t["second"].Host, t["second"].Lan, t["second"].SshPort, t["second"].SshHost));
        // The server section has no row, yet it still creates a server entry.
        Assert.Equal("cf.example", t["server"].CloudflaredHost);
    }

    [Fact]
    public void NewKeyLandsInSshAndInTheClientsStore()
    {
        // A unique 20-character name, so the key cannot clash with a real one.
        var name = $"steps-test-{Guid.NewGuid():N}"[..20];
        var key = Path.Combine(Ssh, name + "_ed25519");
        try
        {
            Assert.Equal(0, Run("New-ClientKey.ps1", "-Name", name).Code);
            Assert.StartsWith("ssh-ed25519 ", File.ReadAllText(key + ".pub"));
            // The public key is copied verbatim into the data folder's clients store under the
            // same name.
            Assert.Equal(File.ReadAllText(key + ".pub"), File.ReadAllText(Data("Tunnel", "SSH", "clients", name + ".pub")));
            var state = Said("New-ClientKey.ps1", "-Describe");
            // The store is fresh, so the only known key is the one just made.
            Assert.Equal([name], state.GetProperty("known").EnumerateArray().Select(k => k.GetString()));
            Assert.Equal(Environment.UserName, state.GetProperty("user").GetString());
        }
        finally { File.Delete(key); File.Delete(key + ".pub"); }
    }

    /// <summary>
    /// Each row gives what was typed, whether it is valid as typed, the fixed name and whether the
    /// fixed name is valid. "Мой ПК" is expected to become moy-pk. " Work  PC_1 " loses its outer
    /// spaces, its inner run of spaces becomes one dash and the underscore stays. "!!!" leaves
    /// nothing, which is invalid.
    /// </summary>
    [Theory]
    [InlineData("laptop-2", true, "laptop-2", true)]
    [InlineData("Мой ПК", false, "moy-pk", true)]
    [InlineData(" Work  PC_1 ", false, "work-pc_1", true)]
    [InlineData("!!!", false, "", false)]
    public void KeyNamesAreLowerLatinDigitsDashUnderscore(string typed, bool valid, string fixedName, bool fixedValid)
    {
        var state = Said("New-ClientKey.ps1", "-Fix", typed);
        Assert.Equal((valid, fixedName, fixedValid),
            (state.GetProperty("valid").GetBoolean(), state.GetProperty("fixed").GetString(), state.GetProperty("fixedValid").GetBoolean()));
    }

    /// <summary>Needs sshd on 127.0.0.1 with ~/.ssh/dalmevia_test_ed25519 authorized (.ci/run).</summary>
    [AvaloniaFact]
    public async Task HostKeysLetRcloneReadTheMachineOn127()
    {
        // The router entry has an address too, yet its host key must not be collected.
        Targets("""{"base":{"lan":"127.0.0.1","user":"root"},"router-home":{"lan":"127.0.0.2"}}""");
        Assert.Equal(0, Run("Update-SshHosts.ps1", "-NoPause").Code);
        var known = File.ReadAllLines(Data("Tunnel", "SSH", "known_hosts"));
        Assert.Contains(known, line => line.StartsWith("127.0.0.1 ssh-ed25519 "));
        Assert.DoesNotContain(known, line => line.StartsWith("127.0.0.2"));
        // Build-Transport then writes the rclone remote for base, using the authorized test key.
        Assert.Equal(0, Run("Build-Transport.ps1", "-ClientName", "dalmevia_test").Code);
        // Listing base:/ within 30 seconds proves that the key, known_hosts and remote work
        // together.
        var read = await Rclone.Run(["lsjson", "base:/"], 30, CancellationToken.None);
        Assert.True(read.Code == 0, read.Output);
        Assert.Contains("\"Name\":\"etc\"", read.Output);
    }

    [Fact]
    public void RcloneConfHasTheRoadsOfMachinesWithAnAddressAndKeepsClouds()
    {
        // laptop has an empty address, and second is reached through its sshHost.
        Targets("""{"base":{"lan":"127.0.0.1","user":"u","sshPort":2200},"laptop":{"lan":""},"second":{"host":"127.0.0.1","sshHost":"second-vps"}}""");
        Directory.CreateDirectory(Data("config", "rclone"));
        // An existing config with a drive remote and an r2 endpoint, both of which the rebuild
        // must keep.
        File.WriteAllText(Rclone.ConfigFile, "[drive]\ntype = drive\n\n[r2]\nendpoint = https://acc.r2.cloudflarestorage.com\n");
        // -Describe only reports. The account "acc" comes from the existing r2 endpoint's host,
        // and the key name is the client name plus _ed25519.
        var state = Said("Build-Transport.ps1", "-Describe", "-ClientName", "me");
        Assert.Equal((true, true, "127.0.0.1", "", "me_ed25519", "acc", "r2"),
            (state.GetProperty("template").GetBoolean(), state.GetProperty("targets").GetBoolean(), state.GetProperty("base").GetString(),
             state.GetProperty("laptop").GetString(), state.GetProperty("machineKey").GetString(), state.GetProperty("account").GetString(),
             state.GetProperty("profile").GetString()));
        Assert.Equal(0, Run("Build-Transport.ps1", "-ClientName", "me", "-Account", "acc", "-Profile", "r2").Code);
        var conf = Rclone.Transports();
        // The port comes from sshPort 2200. The key file sits in ~/.ssh and known_hosts in the
        // data folder.
        Assert.Equal(("127.0.0.1", "2200", "u", Path.Combine(Ssh, "me_ed25519"), Data("Tunnel", "SSH", "known_hosts")),
            (conf["base"]["host"], conf["base"]["port"], conf["base"]["user"], conf["base"]["key_file"], conf["base"]["known_hosts_file"]));
        // An extra remote for base jumps through second's sshHost with ssh -J.
        Assert.Contains("-J second-vps ", conf["base-via"]["ssh"]);
        // An entry without a user takes the current user's name.
        Assert.Equal(Environment.UserName, conf["second"]["user"]);
        Assert.Equal(("https://acc.r2.cloudflarestorage.com", "r2"), (conf["r2"]["endpoint"], conf["r2"]["profile"]));
        Assert.Equal("drive", conf["drive"]["type"]);
        // No remote is made for laptop, which has no address, and none is made under these other
        // names.
        Assert.False(conf.ContainsKey("laptop") || conf.ContainsKey("base-cf") || conf.ContainsKey("home"));
    }

    [AvaloniaFact]
    public async Task R2KeysGoUnderTheProfileAndNeverToTheOutput()
    {
        Directory.CreateDirectory(Data("config", "rclone"));
        // The r2 remote names the credentials profile "mine".
        File.WriteAllText(Rclone.ConfigFile, "[r2]\ntype = s3\nprofile = mine\n");
        var file = Data("config", "rclone", "r2.credentials");
        // The other section must survive, and mine's old id must be replaced.
        File.WriteAllText(file, "[other]\naws_access_key_id = keep\n[mine]\naws_access_key_id = old\n");
        var state = Said("Set-R2Credentials.ps1", "-Describe");
        Assert.Equal((file, "mine", true), (state.GetProperty("path").GetString(), state.GetProperty("profile").GetString(), state.GetProperty("exists").GetBoolean()));
        Assert.Equal(0, await Job("Set-R2Credentials.ps1", new() { ["ABK_R2_ID"] = "ID1", ["ABK_R2_SECRET"] = "S3CRET" }));
        // The new keys replace the lines in mine's section and add the secret, while other is left
        // alone.
        Assert.Equal(["[other]", "aws_access_key_id = keep", "[mine]", "aws_access_key_id = ID1", "aws_secret_access_key = S3CRET"], File.ReadAllLines(file));
        // An empty secret is expected to fail with exit code 1 and leave the new id out of the
        // file.
        Assert.Equal(1, await Job("Set-R2Credentials.ps1", new() { ["ABK_R2_ID"] = "ID2", ["ABK_R2_SECRET"] = "" }));
        Assert.DoesNotContain("ID2", File.ReadAllText(file));
    }

    [AvaloniaFact]
    public async Task RouterPasswordIsStoredAndSharedWhenAnswered()
    {
        // router-off has no address at all.
        Targets("""{"router-home":{"lan":"192.168.1.1"},"router-dad":{"host":"10.1.1.1","desc":"DAD"},"router-off":{}}""");
        var pw = new Dictionary<string, string> { ["ABK_ROUTER_PASSWORD"] = "pa$$" };
        var state = Said("Set-RouterSecret.ps1", "-Describe");
        // router-off, with no address, is left out, and the others keep file order.
        Assert.Equal(["router-home", "router-dad"], state.GetProperty("routers").EnumerateArray().Select(r => r.GetProperty("key").GetString()));
        // shared is null until the sharing question has been answered.
        Assert.Equal(JsonValueKind.Null, state.GetProperty("shared").ValueKind);
        // Answering no stores the password for router-home only.
        Assert.Equal(0, await Job("Set-RouterSecret.ps1", pw, "-Router", "router-home", "-Shared", "no"));
        Assert.False(File.Exists(Data("Tunnel", "Routers", "router-dad.secret")));
        // Answering yes for router-dad shares the password, after which every listed router is
        // reported as saved.
        Assert.Equal(0, await Job("Set-RouterSecret.ps1", pw, "-Router", "router-dad", "-Shared", "yes"));
        state = Said("Set-RouterSecret.ps1", "-Describe");
        Assert.True(state.GetProperty("shared").GetBoolean());
        Assert.All(state.GetProperty("routers").EnumerateArray(), r => Assert.True(r.GetProperty("saved").GetBoolean()));
        // The secret file holds the password as plain text, unchanged.
        Assert.Equal("pa$$", File.ReadAllText(Data("Tunnel", "Routers", "router-home.secret")));
        // A router with no address is expected to be refused with exit code 1.
        Assert.Equal(1, await Job("Set-RouterSecret.ps1", pw, "-Router", "router-off"));
    }
}
