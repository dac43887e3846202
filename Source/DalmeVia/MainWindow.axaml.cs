/*
 * Holds the main window's state and its fixed interface text. The state covers string-keyed
 * lookups for section buttons, status dots and bar buttons, and fields for the log, file masks,
 * clouds, tunnels, probes, recovery runs and settings. Most interface text is Russian, and many
 * strings are composite-format templates that take one or two arguments. Until they are set,
 * nullable fields read as null, numbers as zero and flags as false. Readonly collections keep one
 * instance for the window's whole life while their contents change.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using DalmeVia.Core;
using DalmeVia.Views;

namespace DalmeVia;

public partial class MainWindow : Window
{
    /// <summary>
    /// A flags value: Ctrl plus Shift is one combined value, so a check for a single key needs a
    /// mask or HasFlag rather than equality.
    /// </summary>
    KeyModifiers _mods;
    int _dataStep;
    int _pending;
    /// <summary>
    /// Null until a process is stored here; a Process object keeps an operating-system handle open
    /// until it is disposed.
    /// </summary>
    Process? _openVpn;
    readonly Settings _settings;
    readonly JobRunner _jobs;
    /// <summary>
    /// Name-to-control lookups. Readonly fixes the dictionary instances, not their entries: the
    /// indexer throws on an unknown name, while TryGetValue returns false.
    /// </summary>
    readonly Dictionary<string, ToggleButton> _sectionButtons;
    readonly Dictionary<string, Ellipse> _dots;
    readonly Dictionary<string, TextBlock> _dotWords;
    readonly Dictionary<string, Button> _barButtons;
    /// <summary>
    /// Null stands for no section and no active panel, so readers must handle the empty case first.
    /// </summary>
    string? _section;
    FilePanel? _active;
    int _logLines;
    bool _routeBusy;
    bool _closeConfirmed;
    bool _closeAsking;
    bool _opened;
    /// <summary>
    /// Each log Run is kept together with the tone it was written in, so the tone of every run can
    /// still be found after the run has been created.
    /// </summary>
    readonly List<(Run, LogTone)> _logRuns;
    /// <summary>
    /// Maps a name to a DateTime; a name that is absent has no recorded time, which is different
    /// from an old time.
    /// </summary>
    readonly Dictionary<string, DateTime> _proven;

    string? _cloudLine;

    int _cloudsEpoch;

    /// <summary>
    /// Null until a task is stored; awaiting a null Task throws, so it must be checked before it is
    /// awaited.
    /// </summary>
    Task? _sessionsSaved;

    /// <summary>
    /// Message saying the panel is not on this machine's disk, and the editor and archiver only
    /// work with this machine's files.
    /// </summary>
    const string NotLocal =
        "панель стоит не на диске этой машины: редактор и архиватор " +
        "работают с файлами этой машины";

    bool _holes;
    string? _holesAt;
    Control? _maskWindow;
    TextBox? _maskBox;
    string? _maskText;

    /// <summary>
    /// Readonly with initializers, so both lists start empty and are never replaced, only refilled.
    /// </summary>
    readonly List<string> _include = new();
    readonly List<string> _exclude = new();
    /// <summary>
    /// Nullable, unlike the two lists above, so "no glob list" (null) is different from an empty
    /// list.
    /// </summary>
    List<string>? _pickerGlobs;
    bool _excludeMode;
    /// <summary>
    /// Starts as AgeLimit.Off, so no age filter applies until one is chosen.
    /// </summary>
    AgeLimit _age = AgeLimit.Off;
    Panel? _maskSets;
    Panel? _maskChips;
    Button? _maskDrop;
    readonly Flyout _maskFlyout;
    /// <summary>
    /// Not readonly, so the whole list of saved mask sets can be swapped for a new one.
    /// </summary>
    List<MaskSet> _savedSets = new();


    /// <summary>
    /// Peer-issuing texts: PeerTaken, PeerFree and PeerCount each take one argument. PeerFree says
    /// the listed address is the one the new peer will take.
    /// </summary>
    const string PeerWhich = "На каком роутере выписываем?";
    const string PeerTaken = "НА РОУТЕРЕ ВЫПИСАНЫ: {0}";
    const string PeerFree = "СВОБОДЕН: {0} - его и займёт новый пир";
    const string PeerCount = "пиров на роутере: {0}";
    /// <summary>
    /// Shown when the router does not answer: the router assigns the address itself but it cannot
    /// be checked from here, and the password is entered with the ROUTER PASS button.
    /// </summary>
    const string PeerSilentNote =
        "РОУТЕР НЕ ОТВЕТИЛ: кто выписан - неизвестно. Адрес роутер " +
        "назначит сам, но проверить его отсюда нечем; пароль вносится кнопкой ROUTER PASS.";
    const string PeerSilent = "роутер: молчит";
    const string PeerHead = "Кому выписать конфиг WireGuard?";
    /// <summary>
    /// States the allowed name alphabet: lowercase Latin letters, digits, dash and underscore.
    /// </summary>
    const string PeerNameLabel = "ИМЯ ПИРА: латиница в нижнем регистре, цифры, тире, подчёркивание";
    const string PeerShow = "ТОЛЬКО ПОКАЗАТЬ";
    const string PeerShowNote = "Команды печатаются, в роутер ничего не уходит.";
    const string PeerWrite = "ВЫПИСАТЬ";
    const string PeerWriteNote =
        "Пир заводится на роутере, конфиг ложится в данные рядом с ключами.";
    const string TunnelWhere = "КУДА: роутер BASE, на нём WG-сервер";


    /// <summary>
    /// Says the key pair is generated on this machine and only the public key reaches the router.
    /// The peer name becomes both the router-side label and the config file name.
    /// </summary>
    const string PeerPairNote =
        "Ключевая пара родится здесь: роутер получит только публичный ключ. " +
        "Имя станет подписью пира на роутере и именем файла конфига.";
    /// <summary>
    /// Two arguments: the first follows the word for peer, the second follows the colon.
    /// </summary>
    const string PeerTitle = "ПИР {0}: {1}";
    const string CheckWhich = "Какой роутер осматриваем?";
    const string CheckTitle = "РАЗГОВОР: {0}";
    const string NotInstalled = "не установлен";
    /// <summary>
    /// Explains that tunnels will use AmneziaWG because it is installed first and there is one
    /// driver in the system for all clients. A second client would take the tunnel away from the
    /// other VPN.
    /// </summary>
    const string WgAwgNote =
        "Туннели пойдут на AmneziaWG: он на машине первый, и драйвер в " +
        "системе один на всех. Ставить второй клиент не нужно - он отобрал бы туннель у чужого VPN.";
    const string WgHaveNote = "Клиент на месте, ставить нечего.";
    const string WgHead = "Клиент туннелей";
    const string WgClose = "ЗАКРЫТЬ";
    const string WgJournalHead = "===== КЛИЕНТ ТУННЕЛЕЙ =====";
    /// <summary>
    /// Shown when no tunnel client exists: it offers plain WireGuard, installed through winget.
    /// </summary>
    const string WgNoneNote =
        "Ни одного клиента нет - без него туннели не поднять. Поставим обычный " +
        "WireGuard: он свой, ни от кого не зависит и ставится через winget.";
    const string WgInstall = "ПОСТАВИТЬ";
    const string WgInstallTitle = "УСТАНОВКА WIREGUARD";
    const string TunService = "служба: {0}";
    const string TunNotMade = "не заведена";
    const string TunName = "имя: {0}";
    const string TunAddress = "адрес: {0}";
    const string TunConf = "конфиг: {0}";
    const string TunHandshake = "рукопожатие: {0}";
    /// <summary>
    /// Two arguments: the remote end's address, then its reply time in milliseconds; TunPeerSilent
    /// is the no-reply form.
    /// </summary>
    const string TunPeerAlive = "дальний конец {0}: отвечает за {1} мс";
    const string TunPeerSilent = "дальний конец {0}: молчит";


    const string TunRoutesNote =
        "Через туннель пойдут только перечисленные сети, остальное - мимо. " +
        "Целая подсеть забирается вся: если машина стоит в ней же, её принтеры " +
        "и общие папки уедут в туннель. Тогда пишите отдельные адреса - 192.168.1.10/32.";
    const string TunHead = "Туннель до роутера BASE";
    const string TunUp = "ПОДНЯТЬ";
    const string TunUpNote =
        "Поставить службу и открыть маршрут в сеть BASE. Поднимать потом - кнопкой питания.";
    const string TunBoot = "ПОДНЯТЬ ВСЕГДА";
    const string TunBootNote =
        "То же самое, но туннель встаёт и сам, при каждой загрузке машины. " +
        "Для той, до которой не дотянуться рукой.";
    const string TunCheck = "ПРОВЕРИТЬ";
    const string TunCheckNote =
        "Ничего не менять: показать службу, рукопожатие и видимость сети BASE.";
    const string TunDown = "СНЯТЬ";
    const string TunDownNote =
        "Убрать службу и её маршруты. Конфиг остаётся, поднять можно снова.";
    /// <summary>
    /// Three header lines for the routes file, each starting with "#": one network per line,
    /// anything not listed bypasses the tunnel, and a single machine is written with /32.
    /// </summary>
    const string TunFileHead1 = "# Что этот туннель ведёт в себя: одна сеть на строку.";
    const string TunFileHead2 = "# Всё, чего здесь нет, идёт мимо туннеля - это и есть сплит-туннелинг.";
    const string TunFileHead3 = "# Отдельная машина пишется с /32: 192.168.1.10/32";
    const string TunRoutesSaid = "[туннель] в туннель ведут: {0}";
    /// <summary>
    /// Handshake age texts: "never greeted", then seconds, minutes and hours ago, each template
    /// taking one number.
    /// </summary>
    const string HandNever = "не здоровались";
    const string HandSeconds = "{0} с назад";
    const string HandMinutes = "{0} мин назад";
    const string HandHours = "{0} ч назад";
    const string CloudAddHead = "Какое облако заводим";
    /// <summary>
    /// Sign-in happens on the cloud's own side: in the browser where OAuth exists, otherwise by
    /// login and password.
    /// </summary>
    const string CloudAddNote1 =
        "Вход происходит на стороне самого облака: где есть OAuth — в браузере, " +
        "где нет — логином и паролем.";
    /// <summary>
    /// The program only receives an access key, stored in an encrypted file, and never sees the
    /// login or password.
    /// </summary>
    const string CloudAddNote2 =
        "Программа не видит ни логина, ни пароля: ей достаётся только ключ доступа, " +
        "и он ложится в зашифрованный файл.";
    const string CloudOauth = "вход в браузере";
    const string CloudPassword = "логин и пароль";
    const string CloudNameHead = "Как назовём это облако";
    const string CloudNameOk = "ЗАВЕСТИ";
    const string CloudNameNote1 =
        "Имя встанет подписью кнопки над панелью. Латиницей, без пробелов: " +
        "его же видит rclone.";
    /// <summary>
    /// A second account of the same cloud needs a different name, for example drive-work, because
    /// the name is also the rclone remote name.
    /// </summary>
    const string CloudNameNote2 =
        "Второй аккаунт того же облака назовите иначе — скажем, drive-work.";
    const string BadName = "[окно] имя не годится: {0}";
    const string CloudOpening = "[облака] открываю окно входа: {0} как {1}";
    const string CloudNone = "[облака] ни одного не заведено";
    const string CloudRenameHead = "Какое облако переименовать";
    const string CloudRenameNote =
        "Имя - это подпись кнопки над панелью и имя remote для rclone. Токен " +
        "остаётся прежним: входить заново не придётся.";
    const string CloudNewHead = "Новое имя облака";
    const string CloudRenameOk = "ПЕРЕИМЕНОВАТЬ";
    const string CloudLatinNote = "Латиницей, без пробелов.";
    const string CloudRenameTitle = "ОБЛАКА: ПЕРЕИМЕНОВАТЬ";
    /// <summary>
    /// MAIN VPS copying works only between two clouds, so both panels must have a cloud open.
    /// </summary>
    const string CloudSendNeedsBoth = "[облака] MAIN VPS перегоняет только между облаками: откройте облако в обеих панелях";
    const string CloudSendTitle = "ПЕРЕГОН СИЛАМИ MAIN VPS";
    const string CloudSendHead = "Скопировать из левого облака в правое силами MAIN VPS?";
    const string CloudSendNote1 =
        "Копирует сам MAIN VPS: берёт у одного облака и отдаёт другому. " +
        "Ничего не удаляется.";
    /// <summary>
    /// The copy runs on MAIN VPS without depending on the window: STOP does not halt it and the
    /// window may be closed; progress is shown by clouds-send.cmd -Watch.
    /// </summary>
    const string CloudSendNote2 =
        "Работа идёт на MAIN VPS и от окна не зависит: СТОП её не остановит, окно можно закрыть. " +
        "Ход показывает clouds-send.cmd -Watch.";
    const string CloudSendOk = "ПЕРЕГНАТЬ";
    /// <summary>
    /// Two arguments: the cloud, then the name it was registered under.
    /// </summary>
    const string CloudTip =
        "Облако {0}, заведено как {1}. Ключ доступа лежит здесь зашифрованным; " +
        "сам аккаунт программа не видит.";
    const string SpreadEmpty = "[ключи] в CLIENTS пусто - нажмите SSH-KEYGEN";
    const string SpreadHead = "SSH-COPY-ID: ключи машин";
    /// <summary>
    /// Public keys from CLIENTS are appended to authorized_keys and existing lines stay, so earlier
    /// access keeps working until it is revoked.
    /// </summary>
    const string SpreadNote =
        "Публичные ключи из CLIENTS будут дописаны в authorized_keys на этих машинах. " +
        "Существующие строки не трогаются: старый доступ продолжит работать, " +
        "пока вы сами его не отзовёте.";


    const string SpreadCount = "КЛЮЧЕЙ В CLIENTS: {0}";
    /// <summary>
    /// One argument: a machine name that is the current machine, where SSHD places public keys.
    /// </summary>
    const string SpreadMine = "{0}: это текущая машина - публичные ключи сюда кладёт SSHD";


    const string RevokeNone = "[ключи] отзывать нечего: публичных ключей не найдено";
    const string RevokeMineMark = " — эта машина";
    const string RevokeSharedMark = " — старая схема";
    const string RevokeMineNote =
        "Ключ машины, за которой вы сидите: после отзыва она перестанет " +
        "открывать остальные.";
    const string RevokeSharedNote =
        "Общий ключ старой схемы: один на весь парк, отзывается целиком.";
    const string RevokeKeyNote = "Публичный ключ машины {0} из CLIENTS.";
    const string RevokeHead = "Отозвать ключ";
    const string RevokeOk = "ОТОЗВАТЬ";
    /// <summary>
    /// Removal covers every reachable machine, but a machine that would be left with no key at all
    /// is skipped, so a revoke cannot lock out all access.
    /// </summary>
    const string RevokeNote =
        "Публичный ключ будет убран из authorized_keys на всех машинах, куда " +
        "есть доступ. Машина, где после этого не останется ни одного ключа, " +
        "пропускается: закрыть себе вход отзывом нельзя.";
    const string RevokeSureHead = "Это ключ той машины, за которой вы сидите";
    const string RevokeSureOk = "ВСЁ РАВНО ОТОЗВАТЬ";
    /// <summary>
    /// Second confirmation for revoking this machine's own key. Afterwards its panels and console
    /// stop working until a new key is made with SSH-KEYGEN and spread with SSH-COPY-ID.
    /// </summary>
    const string RevokeSureNote =
        "После отзыва эта машина перестанет открывать остальные: ни панели, ни " +
        "консоль работать не будут, пока не заведёте новый ключ кнопкой SSH-KEYGEN " +
        "и не пропишете его кнопкой SSH-COPY-ID.";
    /// <summary>
    /// Nullable values let a name be present with no measured time, which is different from a name
    /// that is missing altogether.
    /// </summary>
    readonly Dictionary<string, double?> _lanMs;
    string? _probeStamp;
    bool _probing;
    bool _probeAsked;

    bool _accessWarned;
    /// <summary>
    /// Avalonia DispatcherTimer raises Tick on the UI thread, so handlers may touch controls
    /// directly; readonly keeps the same two timers for the window's life.
    /// </summary>
    readonly DispatcherTimer _probeAgain;
    readonly DispatcherTimer _networkSettled;
    int _silentProbes;
    /// <summary>
    /// The probe knocks on TCP port 22 of the machines and both VPS. The time shown is to the
    /// nearest route hop, and AUTO routing avoids a silent route.
    /// </summary>
    const string ProbeTip =
        "Проба: стук в TCP-порт 22 машин и обоих VPS. Время - до " +
        "ближайшего узла маршрута; молчащий маршрут АВТО обходит. " +
        "Запустить заново: TUNNEL → NET → PORT 22 TCP PING или СОСТОЯНИЕ.";
    /// <summary>
    /// Each name maps to a pair: a State and the Line of text that goes with it.
    /// </summary>
    readonly Dictionary<string, (string State, string Line)> _dotStates;
    bool _restoring;
    /// <summary>
    /// Null means no exit code is recorded yet; zero is a real exit code.
    /// </summary>
    int? _restoreExit;
    RecoveryReport? _restoreReport;
    bool _checking;
    bool _routeChecked;
    RecoveryReport? _routeReport;
    /// <summary>
    /// A fixed name; changing this string changes which name any comparison against it will match.
    /// </summary>
    const string LegacyTask = "Briterel Backup Sync";
    bool _legacyTaskFound;
    SearchWindow? _search;
    bool _settingsOpen;
    ToggleButton? _settingsButton;
    Panel? _into;

    /// <summary>
    /// Starts as Logic.None, so no page is selected until one is set.
    /// </summary>
    string _page = Logic.None;

    readonly List<ToolRow> _toolRows = new();

    /// <summary>
    /// In a regular literal "\\" is one backslash, so the text shows App\BriterelPs.exe. The same
    /// escaping applies to the ~\.ssh\config and Tunnel\SSH paths below.
    /// </summary>
    const string PsNote =
        "PowerShell 7 едет внутри программы (App\\BriterelPs.exe): " +
        "сценарии запускаются им, системный PowerShell не участвует.";

    /// <summary>
    /// Null until an update list has been stored, which is different from an empty list.
    /// </summary>
    IReadOnlyList<UpdateItem>? _lastUpdates;

    const string CellAddress = "АДРЕС ИЛИ ИМЯ ХОСТА";
    const string CellUser = "УЧЁТНАЯ ЗАПИСЬ";
    const string CellPort = "ПОРТ";
    const string SecondHostLabel = "SECOND VPS: ИМЯ ХОСТА В ~\\.ssh\\config";
    const string SecondCfLabel = "SECOND VPS: ИМЯ ПОВЕРХ CLOUDFLARED";
    const string MainCfLabel = "MAIN VPS: ИМЯ ДЛЯ CLOUDFLARED";
    const string SecondKeyLabel = "SECOND VPS: ИМЯ КЛЮЧА В Tunnel\\SSH\\servers";
    const string TargetsHead = "Адреса машин";
    const string TargetsOk = "ЗАПИСАТЬ";
    const string TargetsAddressNote =
        "Адрес - там, где машина стоит: домашний адрес для домашних машин, " +
        "внешний - для MAIN VPS и SECOND VPS. Как добираться, программа решает сама.";
    const string TargetsSecondNote =
        "SECOND VPS: адрес и порт в строке таблицы, имена его хостов и ключ - в полях под ней. " +
        "В ~\\.ssh\\config их вписывает кнопка УСТАНОВИТЬ в разделе SETUP.";
    /// <summary>
    /// Port 22 is SSH; 3389 is Remote Desktop and is not used here.
    /// </summary>
    const string TargetsPortNote =
        "Порт 22 - это ssh. Не путайте с 3389: тот для удалённого рабочего стола и здесь не нужен.";
    const string TargetsEmptyNote = "Пустую строку можно оставить пустой - к ней просто не будут ходить.";
    const string KeyHead = "Ключ этой машины";
    const string KeyOk = "ЗАВЕСТИ";
    const string KeyNameLabel = "ИМЯ МАШИНЫ: латиница в нижнем регистре, цифры, тире, подчёркивание";
    /// <summary>
    /// Two arguments: a name, then the machine it sits on.
    /// </summary>
    const string KeyLocal = "LOCAL: {0} на {1}";
    const string KeyNameNote =
        "Имя станет именем файла ключа и подписью в authorized_keys на всех целях - " +
        "по нему машину и отзывают.";
    const string KeyKnown = "УЖЕ ЗАВЕДЕНЫ: {0}";
    const string KeyNone = "Пока не заведено ни одной машины.";
    const string KeyFixHead = "Имя придётся записать иначе";
    const string KeyFixOk = "СОХРАНИТЬ";
    /// <summary>
    /// Paired texts that show the typed name and the form it will be saved as, when the typed one
    /// breaks the allowed alphabet.
    /// </summary>
    const string KeyTyped = "ВЫ ВВЕЛИ: {0}";
    const string KeyWillBe = "БУДЕТ: {0}";
    const string KeyFixNote =
        "Имя ляжет в имя файла ключа и в подпись на всех машинах, поэтому в нём " +
        "только латиница в нижнем регистре, цифры, тире и подчёркивание.";
    const string TransportHead = "Сборка rclone.conf";
    const string TransportOk = "СОБРАТЬ";
    const string TransportAccount = "ИДЕНТИФИКАТОР УЧЁТНОЙ ЗАПИСИ CLOUDFLARE";
    const string TransportProfile = "ПРОФИЛЬ В r2.credentials";
    /// <summary>
    /// rclone.conf is built from config\rclone.sample.conf, with addresses, accounts and keys taken
    /// from targets.json and Tunnel\SSH.
    /// </summary>
    const string TransportNote =
        "Файл собирается из заготовки config\\rclone.sample.conf. Адреса машин, учётные записи " +
        "и ключи окно берёт само - из targets.json и Tunnel\\SSH.";
    const string NoAddress = "адреса нет";
    const string TransportMachineKey = "КЛЮЧ МАШИН: {0}";
    const string TransportServerKey = "КЛЮЧ MAIN VPS: {0}";
    const string R2Head = "R2 CREDS: ключи к R2 bucket";
    const string R2Ok = "ПОЛОЖИТЬ";
    const string R2File = "ФАЙЛ: ";
    const string R2Profile = "ПРОФИЛЬ: ";
    const string R2Now = "СЕЙЧАС: ";
    const string R2Exists = "файл есть, он будет переписан";
    const string R2Missing = "файла нет";
    /// <summary>
    /// The R2 key pair comes from the Cloudflare panel, is written as a file that rclone reads, and
    /// is kept out of the journal.
    /// </summary>
    const string R2Note =
        "Пара берётся в панели Cloudflare: R2 - Manage API tokens. Значения ложатся файлом, " +
        "который читает rclone, и в журнал не попадают.";
    const string RouterWhose = "Чей пароль вносим?";
    const string RouterHead = "Пароль учётной записи роутера";
    const string RouterOk = "СОХРАНИТЬ";
    const string RouterName = "РОУТЕР: ";
    const string RouterAccount = "УЧЁТНАЯ ЗАПИСЬ: admin";
    /// <summary>
    /// The router password is stored with the set, under the router's name, and is of no use
    /// without access to the router itself.
    /// </summary>
    const string RouterNote =
        "Хранится переносимо в наборе, по имени роутера. Файл бесполезен без доступа " +
        "к самому роутеру; в переписку и в репозиторий значение не попадает.";
    const string RouterSharedHead = "Пароль у роутеров общий?";
    const string RouterNext = "ДАЛЬШЕ";
    const string RouterSharedYes = "Да, у всех один";
    const string RouterSharedNote = "Сохранить и для {0}; выбор запомнится в DATA";
    const string RouterSharedNo = "Нет, у каждого свой";
    const string RouterSingleNote = "Остальным роутерам пароль внести отдельно; выбор запомнится в DATA";
    const string RouterWhich = "С каким роутером говорим?";
    const string BeaconKey = "ключ: {0}";
    const string Yes = "есть";
    const string No = "нет";
    const string BeaconPort = "порт туннеля: {0}";
    const string BeaconAlive = "канал: держится через {0}";
    const string BeaconStarting = "канал: поднимается";
    const string BeaconRetrying = "канал: процесс пробует снова";
    const string BeaconDown = "канал: не поднят";
    const string BeaconNotMade = "канал: не заведён";
    const string BeaconMachine = "МАШИНА: {0}";
    /// <summary>
    /// Describes SSH TUN: the machine keeps one outgoing connection, and MAIN VPS or SECOND VPS
    /// opens a localhost port that leads back to it, with no adapter, service or routes.
    /// </summary>
    const string BeaconWhat =
        "Машина сама держит одно исходящее соединение, а MAIN VPS или SECOND VPS открывает " +
        "у себя порт на localhost: кто вошёл на него, через этот порт попадает сюда. " +
        "Ни адаптера, ни службы, ни маршрутов.";
    const string BeaconWhen =
        "Нужен машине, до которой снаружи не дойти. Машине, которая ходит сама, он не нужен: " +
        "лишний канал - это лишний ключ на MAIN VPS или SECOND VPS и лишний порт.";
    const string BeaconHead = "SSH TUN этой машины";
    const string BeaconNext = "ДАЛЬШЕ";
    const string BeaconFast = "ПОДНЯТЬ ЧЕРЕЗ SECOND VPS";
    /// <summary>
    /// The SECOND VPS route is shorter and goes without VPN; if SECOND VPS does not answer, the
    /// channel falls back to MAIN VPS.
    /// </summary>
    const string BeaconFastNote =
        "Хост SECOND VPS: до него маршрут короче и идёт без VPN. Не ответит он - канал пойдёт через MAIN VPS.";
    const string BeaconPrivate = "ПОДНЯТЬ ЧЕРЕЗ MAIN VPS";
    const string BeaconPrivateNote =
        "Только MAIN VPS: маршрут длиннее, зато трафик не заходит на SECOND VPS. " +
        "Для того, что нельзя показывать.";
    const string BeaconCheck = "ОСМОТРЕТЬ";
    const string BeaconCheckNote =
        "Ничего не менять: ключ, порт на MAIN VPS или SECOND VPS, процесс и слушает ли порт сейчас.";
    const string BeaconRemove = "УДАЛИТЬ";
    const string BeaconRemoveNote =
        "Остановить канал и удалить ключ туннеля с MAIN VPS или SECOND VPS. Ключ в данных остаётся.";
    const string BeaconFastTitle = "SSH TUN: ЧЕРЕЗ SECOND VPS";
    const string BeaconPrivateTitle = "SSH TUN: ЧЕРЕЗ MAIN VPS";
    const string BeaconCheckTitle = "SSH TUN: ОСМОТР";
    const string BeaconRemoveTitle = "SSH TUN: УДАЛЕНИЕ";
    const string PublicKeyHead = "Публичный ключ";
    const string PublicKeyOk = "СКОПИРОВАТЬ";
    /// <summary>
    /// The public key line goes to setup-ssh-server.cmd on Windows and is appended to
    /// ~/.ssh/authorized_keys on MAIN VPS and SECOND VPS.
    /// </summary>
    const string PublicKeyNote =
        "Эту строку принимает та сторона: на Windows её кладёт setup-ssh-server.cmd, " +
        "на MAIN VPS и SECOND VPS она дописывается в ~/.ssh/authorized_keys.";

    /// <summary>
    /// Nullable JsonElement values. An element taken from a JsonDocument throws once that document
    /// is disposed, unless it was detached with Clone().
    /// </summary>
    JsonElement? _setup;
    JsonElement? _beacon;
    /// <summary>
    /// Busy flags paired with stale or asked flags, so a request that arrives while work is running
    /// can be recorded rather than lost.
    /// </summary>
    bool _stateBusy;
    bool _stateStale;
    bool _summaryBusy;
    bool _summaryAsked;

    static Action<object>? ln;
}
