/*
 * Runs the first-run setup wizard and keeps its status lights current. Most step handlers check
 * the data root with NeedData and run their script in describe mode to get a JSON state. They then
 * show a dialog filled from that state and pass the answers to RunSetup. Secrets go in a separate
 * name-value map, not in the argument list. RefreshState runs two state scripts in parallel,
 * stores their JSON in _setup and _beacon, and PaintState turns that into dots. Busy and stale
 * flags merge requests that arrive during a run, and results are dropped if the data root changed
 * in the meantime.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Threading;
using DalmeVia.Core;
using DalmeVia.Views;

namespace DalmeVia
{
    /// <summary>
    /// Мастер первого запуска: настройка машины по шагам. Каждый шаг запускает
    /// свой скрипт, а состояние машины читается скриптами Get-SetupState.ps1,
    /// Get-BeaconState.ps1 и Get-StateSummary.ps1.
    /// </summary>
    public partial class MainWindow
    {
        private async void ShowPublicKey(string path)
        {
            string key;
            // Any read error ends the method with nothing shown. Trim drops the trailing newline,
            // so the dialog and the clipboard get a single-line key.
            try { key = File.ReadAllText(path).Trim(); } catch { return; }

            // A null answer means the dialog was dismissed, and nothing is copied. Any button
            // answer copies the key.
            string? answer = await Dialog.Ask(this, PublicKeyHead,
                new[] { Lang.T(PublicKeyNote), "", key }, PublicKeyOk);
            if (answer is null)
            {
                return;
            }

            // Clipboard errors are caught and written to the journal, so they do not escape this
            // async void method onto the UI thread.
            try
            {
                IClipboard? clipboard = Clipboard;
                if (clipboard is not null)
                {
                    await clipboard.SetTextAsync(key);
                }
                Journal.Add(Lang.T("публичный ключ скопирован в буфер"));
            }
            catch (Exception error)
            {
                Journal.Add(Lang.F("[окно] не скопировалось: {0}", error.Message));
            }
        }

        private void SetupHosts()
        {
            if (NeedData())
            {
                // Holding Ctrl when the step starts adds -Force. -NoPause is always passed.
                Engine("Update-SshHosts.ps1", "SSH-KEYSCAN",
                    Ctrl ? new[] { "-Force", "-NoPause" } : new[] { "-NoPause" });
            }
        }

        private async void SetupTransport()
        {
            using IDisposable pending = Pending();
            if (!NeedData())
            {
                return;
            }

            // The client name is added only when it is set, so the script never gets a -ClientName
            // switch with an empty value.
            string[] describe = _settings.ClientName.Length > 0
                ? new[] { "-Describe", "-ClientName", _settings.ClientName }
                : new[] { "-Describe" };
            // A describe run that gives no usable JSON state ends the step with no dialog.
            if (await Describe("Build-Transport.ps1", describe) is not JsonElement state)
            {
                return;
            }

            // The template and targets flags are checked in this order, so a missing template is
            // reported first. Either missing file stops the step before any dialog.
            if (!Flag(state, "template"))
            {
                Journal.Add(Lang.F("[окно] нет файла: {0}",
                    Paths.Script(Path.Combine("config", "rclone.sample.conf"))));
                return;
            }

            if (!Flag(state, "targets"))
            {
                Journal.Add(Lang.F("[адреса] нет файла {0} - впишите адреса кнопкой АДРЕСА",
                    DataRoot.File_(Path.Combine("Tunnel", "RemoteDesktop", "config", "targets.json"))));
                return;
            }

            // The addresses and keys from the describe state are shown as read-only lines. Only
            // account and profile can be edited, and they start with the values the script
            // reported.
            FormAnswer? answer = await FormDialog.Ask(this, TransportHead, TransportOk,
                new[]
                {
                    Lang.T(TransportNote),
                    "",
                    Lang.F("BASE: {0}", TransportAddress(state, "base")),
                    Lang.F("LAPTOP: {0}", TransportAddress(state, "laptop")),
                    Lang.F("MAIN VPS: {0}", TransportAddress(state, "server")),
                    Lang.F(TransportMachineKey, Text(state, "machineKey")),
                    Lang.F(TransportServerKey, Text(state, "serverKey")),
                },
                null, null,
                new[]
                {
                    new FormField("account", TransportAccount, Text(state, "account"), false),
                    new FormField("profile", TransportProfile, Text(state, "profile"), false),
                });
            if (answer is null)
            {
                return;
            }

            var args = new List<string>();
            // Each pair is added only when its value is not empty and does not start with '-',
            // because such a value would be read as a parameter name. For example, an empty
            // account, profile "main" and client "pc1" give "-Profile main -ClientName pc1".
            foreach ((string name, string value) in new[]
            {
                ("-Account", answer.Fields["account"].Trim()),
                ("-Profile", answer.Fields["profile"].Trim()),
                ("-ClientName", _settings.ClientName),
            })
            {
                if (value.Length > 0 && !value.StartsWith('-'))
                {
                    args.Add(name);
                    args.Add(value);
                }
            }

            // The completion callback gets the describe state read before the run, not a fresh
            // one.
            RunSetup("RCLONE.CONF", "Build-Transport.ps1", args, null, () => TransportBuilt(state));
        }

        private async void SetupR2()
        {
            using IDisposable pending = Pending();
            if (!NeedData())
            {
                return;
            }

            // The describe run reports the credentials file path, the profile name and whether
            // credentials already exist. The form itself always starts with empty fields.
            if (await Describe("Set-R2Credentials.ps1", new[] { "-Describe" }) is not JsonElement state)
            {
                return;
            }

            FormAnswer? answer = await FormDialog.Ask(this, R2Head, R2Ok,
                new[]
                {
                    Lang.T(R2File) + PathTail(Text(state, "path")),
                    Lang.T(R2Profile) + Text(state, "profile"),
                    Lang.T(R2Now) + Lang.T(Flag(state, "exists") ? R2Exists : R2Missing),
                    "",
                    Lang.T(R2Note),
                },
                null, null,
                new[]
                {
                    new FormField("id", "ACCESS KEY ID", "", false),
                    new FormField("secret", "SECRET ACCESS KEY", "", true),
                });
            if (answer is null)
            {
                return;
            }

            string id = answer.Fields["id"].Trim();
            string secret = answer.Fields["secret"].Trim();
            // Both values are required after trimming. If either is blank, the step stops with a
            // journal note and nothing is written.
            if (id.Length == 0 || secret.Length == 0)
            {
                Journal.Add(Lang.T("[ключи] пусто - ничего не записано"));
                return;
            }

            // The argument list is empty, and the key pair goes only in the name-value map under
            // ABK_R2_ID and ABK_R2_SECRET.
            RunSetup("R2 CREDS", "Set-R2Credentials.ps1", Array.Empty<string>(),
                new Dictionary<string, string> { ["ABK_R2_ID"] = id, ["ABK_R2_SECRET"] = secret },
                () => SetStatus(Lang.T("ключи R2: приняты")));
        }

        private static string PathTail(string path)
        {
            // Empty segments are dropped before counting. For example, "C:\a\b\c\d\e\f.txt" has 7
            // parts, so it becomes "…\c\d\e\f.txt". A path of four parts or fewer is returned
            // exactly as given.
            string[] parts = path.Split('\\', StringSplitOptions.RemoveEmptyEntries);
            return parts.Length > 4 ? "…\\" + string.Join('\\', parts[^4..]) : path;
        }

        private async void SetupRouter()
        {
            using IDisposable pending = Pending();
            if (!NeedData())
            {
                return;
            }

            if (await Describe("Set-RouterSecret.ps1", new[] { "-Describe" }) is not JsonElement state)
            {
                return;
            }

            // A missing "routers" property, or one that is not an array, is treated as an empty
            // list.
            List<JsonElement> routers = state.TryGetProperty("routers", out JsonElement list)
                && list.ValueKind == JsonValueKind.Array
                    ? list.EnumerateArray().ToList()
                    : new List<JsonElement>();
            if (routers.Count == 0)
            {
                Journal.Add(Lang.T("[роутер] ни у одного роутера нет адреса - впишите его кнопкой АДРЕСА"));
                return;
            }

            // With one router it is used without asking. With several, the user picks one by its
            // key.
            JsonElement router = routers[0];
            if (routers.Count > 1)
            {
                string? picked = await ChoiceDialog.Ask(this, RouterWhose,
                    routers.Select(item => new Choice(Text(item, "key"), Text(item, "label"),
                        Lang.T(RouterNotes.GetValueOrDefault(Text(item, "key"), "")) + " · " + Text(item, "address")))
                        .ToList(),
                    RouterNext);
                if (picked is null)
                {
                    return;
                }
                // The choices are built from this same list, so the picked key is always found. If
                // two routers share a key, the first one wins.
                router = routers.First(item => Text(item, "key") == picked);
            }

            string? password = await Dialog.Ask(this, RouterHead,
                new[]
                {
                    Lang.T(RouterName) + Text(router, "address"),
                    Lang.T(RouterAccount),
                    "",
                    Lang.T(RouterNote),
                },
                RouterOk, Tone.Plain, null, null, true);
            // A cancelled dialog and an empty password both end the step before the script runs.
            if (string.IsNullOrEmpty(password))
            {
                return;
            }

            var args = new List<string> { "-Router", Text(router, "key") };
            // Other routers here are those with a different key and no saved password. Only these
            // could take the same password.
            List<JsonElement> others = routers
                .Where(item => Text(item, "key") != Text(router, "key") && !Flag(item, "saved"))
                .ToList();
            // Sharing counts as not yet decided when "shared" is missing or null. Any recorded
            // answer suppresses the question.
            bool unasked = !state.TryGetProperty("shared", out JsonElement shared)
                || shared.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null;
            // The question is asked only when other unsaved routers exist and sharing is
            // undecided. Dismissing it leaves -Shared out, and the script gets only -Router.
            if (others.Count > 0 && unasked)
            {
                string names = string.Join(", ", others.Select(item => Text(item, "label")));
                string? choice = await ChoiceDialog.Ask(this, RouterSharedHead,
                    new[]
                    {
                        new Choice("yes", RouterSharedYes, Lang.F(RouterSharedNote, names)),
                        new Choice("no", RouterSharedNo, RouterSingleNote),
                    },
                    RouterNext);
                if (choice is not null)
                {
                    args.Add("-Shared");
                    args.Add(choice);
                }
            }

            // The password is passed only in the map under ABK_ROUTER_PASSWORD. The argument list
            // holds only the router key and the optional -Shared answer.
            RunSetup("ДОСТУП К РОУТЕРУ", "Set-RouterSecret.ps1", args,
                new Dictionary<string, string> { ["ABK_ROUTER_PASSWORD"] = password }, null);
        }

        private async void SetupBeacon()
        {
            using IDisposable pending = Pending();
            if (!NeedData())
            {
                return;
            }

            // Ctrl is read before the await, so the choice reflects the moment of the click and
            // not the key state after the script returns.
            bool ctrl = Ctrl;
            if (await Describe("Get-BeaconState.ps1", Array.Empty<string>()) is not JsonElement state)
            {
                return;
            }

            bool made = Flag(state, "made");
            bool alive = Flag(state, "alive");
            // A tunnel that is already set up is toggled on or off directly. Holding Ctrl opens
            // the full dialog instead.
            if (made && !ctrl)
            {
                External("reverse-ssh-toggle.cmd", "SSH TUN: ON/OFF", Array.Empty<string>());
                return;
            }

            // The port falls back to 0 when it is missing, not a number or out of int range. A
            // port of 0 then shows as "No" on its badge.
            int port = state.TryGetProperty("port", out JsonElement p) && p.ValueKind == JsonValueKind.Number && p.TryGetInt32(out int n) ? n : 0;
            // The tunnel text is chosen in order of precedence: alive, then starting, then a
            // running holder process, then set up, then not set up. An alive channel wins even if
            // other flags are set.
            string channel = alive
                ? Lang.F(BeaconAlive, Text(state, "via"))
                : Flag(state, "starting")
                    ? Lang.T(BeaconStarting)
                    : Flag(state, "holder")
                        ? Lang.T(BeaconRetrying)
                        : made
                            ? Lang.T(BeaconDown)
                            : Lang.T(BeaconNotMade);

            // The preselected choice is "check" for a tunnel that already exists and "fast"
            // otherwise.
            FormAnswer? answer = await FormDialog.Ask(this, BeaconHead, BeaconNext,
                new[]
                {
                    Lang.F(BeaconMachine, Text(state, "name")),
                    "",
                    Lang.T(BeaconWhat),
                    Lang.T(BeaconWhen),
                },
                new[]
                {
                    new FormBadge(Lang.F(BeaconKey, Lang.T(Flag(state, "key") ? Yes : No)),
                        Flag(state, "key") ? "ok" : "idle"),
                    new FormBadge(Lang.F(BeaconPort, port > 0 ? port.ToString() : Lang.T(No)),
                        made ? "ok" : "idle"),
                    new FormBadge(channel, alive ? "ok" : made ? "warn" : "idle"),
                },
                null, null,
                new[]
                {
                    new Choice("fast", BeaconFast, BeaconFastNote),
                    new Choice("private", BeaconPrivate, BeaconPrivateNote),
                    new Choice("check", BeaconCheck, BeaconCheckNote),
                    new Choice("remove", BeaconRemove, BeaconRemoveNote),
                },
                made ? "check" : "fast");
            if (answer is null)
            {
                return;
            }

            // Each choice starts its own external script. Only the two setup choices pass
            // -Persistent.
            switch (answer.Choice)
            {
                case "fast":
                    External("reverse-ssh-second-vps.cmd", BeaconFastTitle, new[] { "-Persistent" });
                    break;
                case "private":
                    External("reverse-ssh-main-vps.cmd", BeaconPrivateTitle, new[] { "-Persistent" });
                    break;
                case "check":
                    External("reverse-ssh-check.cmd", BeaconCheckTitle, Array.Empty<string>());
                    break;
                case "remove":
                    External("reverse-ssh-remove.cmd", BeaconRemoveTitle, Array.Empty<string>());
                    break;
            }
        }

        private static JsonElement? StateOf(System.ValueTuple<int, string> answer)
        {
            // Only the last trimmed output line that starts with '{' is parsed, so log lines
            // printed earlier are skipped. For example, "loading\n{\"a\":1}\r" yields {"a":1} once
            // Trim removes the "\r".
            string? line = answer.Item2
                .Split('\n')
                .Select(part => part.Trim())
                .LastOrDefault(part => part.StartsWith('{'));
            // A nonzero exit code gives null even if JSON was printed.
            if (answer.Item1 != 0 || line is null)
            {
                return null;
            }

            try
            {
                using JsonDocument document = JsonDocument.Parse(line);
                // Clone is needed because the document is disposed when the using scope ends, and
                // its RootElement becomes invalid after that.
                return document.RootElement.Clone();
            }
            catch
            {
                return null;
            }
        }

        private async void RefreshState()
        {
            if (!DataRoot.Chosen)
            {
                return;
            }

            // A request that arrives while a probe is running only marks the state stale. The
            // running loop then probes once more, so requests never run side by side.
            if (_stateBusy)
            {
                _stateStale = true;
                return;
            }

            _stateBusy = true;
            try
            {
                // Запрос, пришедший во время пробы, повторяет её ещё раз.
                do
                {
                    _stateStale = false;
                    string root = DataRoot.Path_;
                    var args = new List<string> { "-Root", root };
                    if (_settings.ClientName.Length > 0)
                    {
                        args.Add("-ClientName");
                        args.Add(_settings.ClientName);
                    }

                    if (_settings.ArchiveRoot.Length > 0)
                    {
                        args.Add("-ArchiveRoot");
                        args.Add(_settings.ArchiveRoot);
                    }

                    // Both scripts start on the thread pool at once, and both are awaited before
                    // anything is painted.
                    Task<(int, string)> setup = Task.Run(() => Scripts.Capture(
                        SetupScript("Get-SetupState.ps1"), args, true));
                    Task<(int, string)> beacon = Task.Run(() => Scripts.Capture(
                        SetupScript("Get-BeaconState.ps1"), new[] { "-Root", root }, true));
                    JsonElement? setupSaid = StateOf(await setup);
                    JsonElement? beaconSaid = StateOf(await beacon);
                    // The path is compared case-insensitively. If the data root changed during the
                    // probe, the results belong to the old root and are discarded.
                    if (string.Equals(root, DataRoot.Path_, StringComparison.OrdinalIgnoreCase))
                    {
                        // A script that failed or printed no JSON leaves the previous state in
                        // place instead of clearing it.
                        _setup = setupSaid ?? _setup;
                        _beacon = beaconSaid ?? _beacon;
                        PaintState();
                    }
                }
                while (_stateStale);
            }
            catch
            {
                // При сбое остаётся предыдущая картина.
            }
            finally
            {
                // This is reset in finally, so an exception cannot leave the probe locked as busy.
                _stateBusy = false;
            }
        }

        /// <summary>Отмечает ключ и связанные с источником карточки как
        /// проверенные сейчас и перекрашивает мастер.</summary>
        private void Prove(string key)
        {
            DateTime now = DateTime.Now;
            _proven[key] = now;
            // A key that names a known source also proves the transport card. It proves the keys
            // card when the source has a probe, and the R2 card when its remote starts with "r2:".
            if (Sources.All.TryGetValue(key, out Source? source))
            {
                _proven["transport"] = now;
                if (source.Probe.Length > 0)
                {
                    _proven["keys"] = now;
                }
                if (source.Remote.StartsWith("r2:", StringComparison.OrdinalIgnoreCase))
                {
                    _proven["r2"] = now;
                }
            }

            PaintState();
        }

        private void PaintState()
        {
            if (_setup is JsonElement s)
            {
                // When no source key is given, the card is checked under the client name from the
                // state. For example, DotSetupStore uses the value of "client".
                void dot(string control, string cardKey, string? sourceKey) =>
                    SetDot(control, Ok(s, cardKey, sourceKey ?? Text(s, "client")), "");
                dot("DotSetupR2", "r2", "r2");
                dot("DotSetupStore", "store", null);
                dot("DotSetupTargets", "targets", "targets");
                dot("DotSetupNewKey", "newKey", "keys");
                dot("DotSetupKeys", "keys", "keys");
                dot("DotSetupHosts", "hosts", "transport");
                dot("DotSetupTransport", "transport", "transport");
                dot("DotSetupRouter", "router", null);
                dot("DotSetupArchive", "archive", null);
                // The schedule dot comes from _legacyTaskFound, not from the script state.
                SetDot("DotSetupSchedule", _legacyTaskFound ? "ok" : "idle", "");
                string sshd = Text(s, "sshd");
                // "running" shows ok, "none" or an empty value shows idle, and any other service
                // state shows a warning.
                SetDot("DotSsh", sshd == "running" ? "ok" : sshd is "none" or "" ? "idle" : "warn",
                    Lang.F("Служба sshd: {0}", SshdSaid(sshd)));

                string wireguard = Text(s, "wireguard");
                string awg = Text(s, "awg");
                // The dot is ok when either client is reported. The tooltip text depends on which
                // of the two are present, and says AmneziaWG is used first when both are.
                SetDot("DotWg", wireguard.Length > 0 || awg.Length > 0 ? "ok" : "idle",
                    wireguard.Length > 0 && awg.Length > 0
                        ? Lang.F("WireGuard: {0}\nAmneziaWG: {1}\nтуннели ставятся на AmneziaWG - он тут первый", wireguard, awg)
                        : awg.Length > 0 ? Lang.F("AmneziaWG: {0}\nставить WireGuard не нужно: туннели пойдут на этом", awg)
                        : wireguard.Length > 0 ? "WireGuard: " + wireguard
                        : Lang.T("клиента нет: ни WireGuard, ни AmneziaWG"));
                // If "vpn" is missing or not an object, DotVpn and the power display keep their
                // previous look.
                if (s.TryGetProperty("vpn", out JsonElement vpn) && vpn.ValueKind == JsonValueKind.Object)
                {
                    bool installed = Flag(vpn, "installed");
                    bool conf = Flag(vpn, "conf");
                    SetDot("DotVpn", installed ? "ok" : conf ? "warn" : "idle",
                        Lang.F("WG BASE-ROUTER: {0}", VpnSaid(vpn)));
                    PaintPower(Text(vpn, "power"));
                }
            }

            if (_beacon is JsonElement b)
            {
                bool alive = Flag(b, "alive");
                bool made = Flag(b, "made");
                int port = b.TryGetProperty("port", out JsonElement p) && p.ValueKind == JsonValueKind.Number && p.TryGetInt32(out int n) ? n : 0;
                // The same precedence is used as in the beacon dialog. Alive is ok, set up but not
                // alive is a warning, and anything else is idle.
                string beaconState = alive ? "ok" : made ? "warn" : "idle";
                SetDot("DotBeacon", beaconState, alive
                    ? Lang.F(
                        "SSH TUN: свой ssh держит канал через {0}, порт туннеля {1}; слушает ли порт - покажет осмотр",
                        Text(b, "via"), port)
                    : Flag(b, "starting")
                        ? Lang.T("SSH TUN: канал поднимается")
                        : Flag(b, "holder")
                            ? Lang.T("SSH TUN: процесс работает, канала сейчас нет - он пробует снова")
                            : made
                                ? Lang.T("SSH TUN: заведён, процесс не работает")
                                : Lang.T("SSH TUN: не заведён"));

                // The base label is kept in the Tag and the text is rebuilt from it each time, so
                // repaints never add the host twice. The host is shown only while the channel is
                // alive and "vps" is not empty.
                if (_dotWords.TryGetValue("DotBeacon", out Avalonia.Controls.TextBlock? mark) && mark.Tag is string act)
                {
                    mark.Text = alive && Text(b, "vps") is { Length: > 0 } heldHost
                        ? act + " · " + heldHost
                        : act;
                }
            }
        }

        /// <summary>
        /// Any service state other than "running", "none" or empty is shown word for word after the
        /// "set up" text.
        /// </summary>
        private static string SshdSaid(string sshd) => sshd switch
        {
            "running" => Lang.T("работает"),
            "none" or "" => Lang.T(TunNotMade),
            _ => Lang.F("заведена, {0}", sshd)
        };

        private static string VpnSaid(JsonElement vpn)
        {
            // An installed VPN is shown by its name. A missing one is reported differently
            // depending on whether a config file exists.
            if (!Flag(vpn, "installed"))
            {
                return Lang.T(Flag(vpn, "conf") ? "не установлен, конфиг есть" : NotInstalled);
            }
            return Lang.F("установлен: {0}", Text(vpn, "name"));
        }

        /// <summary>
        /// Returns 0 when the property is missing, is not a number or does not fit in a long.
        /// </summary>
        private static long Number(JsonElement from, string name) =>
            from.TryGetProperty(name, out JsonElement value)
            && value.ValueKind == JsonValueKind.Number
            && value.TryGetInt64(out long number)
                ? number : 0;

        private async void ShowState()
        {
            if (!DataRoot.Chosen)
            {
                return;
            }

            // A request during a running summary is only remembered. It is replayed below only
            // when the data root changed during the run.
            if (_summaryBusy)
            {
                _summaryAsked = true;
                return;
            }

            _summaryBusy = true;
            _summaryAsked = false;
            string root = DataRoot.Path_;
            JsonElement? facts = null;
            bool answered = false;
            try
            {
                var answer = await Task.Run(() => Scripts.Capture(
                    SetupScript("Get-StateSummary.ps1"), new[] { "-Root", root }, true));
                // This is set only after the script call returns without throwing. That lets an
                // exception be told apart from a run that gave no JSON.
                answered = true;
                facts = StateOf(answer);
            }
            catch
            {
            }
            finally
            {
                _summaryBusy = false;
            }

            // A result for a data root that is no longer current is never written to the journal.
            if (!string.Equals(root, DataRoot.Path_, StringComparison.OrdinalIgnoreCase))
            {
                if (_summaryAsked)
                {
                    ShowState();
                }
                return;
            }

            // If the script call threw, nothing is logged at all. A nonzero exit or missing JSON
            // is reported below.
            if (!answered)
            {
                return;
            }

            // Each line from SummaryLines goes to the journal in a single AddMany call.
            if (facts is JsonElement state)
            {
                Journal.AddMany(SummaryLines(state));
            }
            else
            {
                Journal.Add(Lang.T("[окно] состояние не прочиталось"));
            }
        }
    }
}
