/*
 * Installs, repairs or updates the game from a catalog of files and compressed blocks, using the
 * Windows Forms dialog below. The catalog comes from an embedded resource, or in maintenance mode
 * from a Release object, and it fills the shared static lists; uninstall reads the catalog that
 * the last repair or update saved in the root, when there is one. Plan checks the installed files and
 * decides which blocks can be rebuilt from local data and which must be downloaded. Fetch then
 * downloads the missing blocks. Expand streams every block into a fresh staging folder and
 * verifies each file. The staging folder is swapped in for Game, and the old copy is moved aside
 * and erased. The install folder is trusted only when it holds a marker file with the expected
 * text, and every directory touched is refused if it or an ancestor is a reparse point.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

/// <summary>
/// Holds the UI controls per instance, while all catalog and install state is static and is
/// refilled by Catalog before each run.
/// </summary>
sealed class Setup : Form
{
    /// <summary>
    /// One catalog line. For a file, Name is the relative path and Bytes its size. For a block,
    /// Name holds the decompressed length as decimal text, Bytes the compressed size and Hash the
    /// hash of the downloaded data.
    /// </summary>
    sealed class Entry
    {
        internal string Hash;
        internal string Name;
        internal long Bytes;
        internal long Offset;
        /// <summary>
        /// First and Offset are set by Plan: the index of the file holding this block's first byte,
        /// and how far into that file the block starts.
        /// </summary>
        internal int First;
        internal string RawHash;
        /// <summary>
        /// For a file, true when the installed copy already matches. For a block, true when its
        /// bytes can be rebuilt from installed files instead of downloaded.
        /// </summary>
        internal bool Reuse;

        internal Entry(string[] fields)
        {
            Hash = fields[1];
            Bytes = long.Parse(fields[2]);
            Name = fields[3];
        }

        /// <summary>
        /// Downloads are stored under their content hash, so blocks with identical compressed data
        /// share one cache file.
        /// </summary>
        internal string Local => Path.Combine(Cache, Hash + ".bin");
    }

    const string Product = "리베라";
    const string RegKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\LiberaOnline";
    /// <summary>
    /// The environment variable LIBERA_DATA_URL, when set, points downloads elsewhere; the
    /// uninstaller copy in the root runs without a .config beside it.
    /// </summary>
    static string BaseUrl => Environment.GetEnvironmentVariable("LIBERA_DATA_URL") ?? "https://downloads.example/download/data/";
    const string InstallMarker = "LiberaOnline-Client-1";
    /// <summary>
    /// Also used as the uninstaller source that Register copies into the install root.
    /// </summary>
    static readonly string Self = Assembly.GetExecutingAssembly().Location;
    static readonly List<Entry> files = new List<Entry>();
    static readonly List<Entry> blocks = new List<Entry>();
    static readonly HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// installSize is the sum of file sizes, which equals the sum of decompressed block lengths.
    /// downloadSize is the sum of compressed block sizes.
    /// </summary>
    static long installSize, downloadSize;
    static readonly string DefaultRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Libera");
    static string root = DefaultRoot;
    readonly ProgressBar bar = new ProgressBar();
    readonly Button action = new Button();
    readonly Label status = new Label();
    readonly CheckBox shortcut = new CheckBox();
    readonly TextBox folder = new TextBox();
    readonly Button browse = new Button();
    readonly Button reset = new Button();
    readonly Label hint = new Label();
    CancellationTokenSource pending;
    bool complete;
    /// <summary>
    /// maintenance is set by --repair or --update, and repair only by --repair.
    /// </summary>
    static bool maintenance, repair;
    static Release release;
    static int damaged;
    /// <summary>
    /// Compressed bytes that Plan decided to download; the denominator of Fetch's progress.
    /// </summary>
    static long fetchSize;
    /// <summary>
    /// The validated install location from the uninstall registry entry, or null.
    /// </summary>
    static string previous;

    static string Game => Path.Combine(root, "Game");
    static string Cache => Path.Combine(root, "Downloads");
    static string Launcher => Path.Combine(Game, "Libera.exe");
    static string Marker => Path.Combine(root, ".libera-install");
    /// <summary>
    /// The catalog of the last repair or update, since the uninstaller copy embeds the first one.
    /// </summary>
    static string Applied => Path.Combine(root, ".catalog");

    /// <summary>
    /// The blocks that Plan left to download. Skips reusable blocks and keeps one block per hash,
    /// because identical blocks map to the same cache file.
    /// </summary>
    static IEnumerable<Entry> Missing => blocks.Where(e => !e.Reuse).GroupBy(e => e.Hash).Select(g => g.First());

    static Stream Resource(string name) => Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
    static void ReadCatalog() { using (StreamReader r = new StreamReader(Resource("Catalog"))) Catalog(r.ReadToEnd()); }

    static string Digest(string p)
    {
        // Produces uppercase hex without separators, the same form that IsDigest accepts for
        // catalog hashes, so results can be compared with plain string equality.
        using (FileStream s = File.OpenRead(p)) using (SHA256 h = SHA256.Create()) return BitConverter.ToString(h.ComputeHash(s)).Replace("-", "");
    }

    /// <summary>
    /// The size test comes first so that a file of the wrong length is never hashed.
    /// </summary>
    static bool Valid(string p, Entry e) => File.Exists(p) && new FileInfo(p).Length == e.Bytes && Digest(p) == e.Hash;

    static void CheckDir(string dir)
    {
        // Walks from the given folder up to the drive root. Missing folders are skipped, so the
        // check also works before the folder is created.
        for (DirectoryInfo d = new DirectoryInfo(dir); d != null; d = d.Parent)
            if (d.Exists && (d.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new IOException("폴더가 다른 위치로 연결되어 있습니다.");
    }

    static void Prepare()
    {
        CheckDir(root);
        // A folder without a marker is adopted only when it is missing or empty, so files the
        // installer did not create are never mixed into.
        if (!File.Exists(Marker))
        {
            if (Directory.Exists(root) && Directory.EnumerateFileSystemEntries(root).Any())
                throw new IOException("기존 Libera 폴더를 확인해 주세요.");
            Directory.CreateDirectory(root);
            File.WriteAllText(Marker, InstallMarker);
        }
        if (File.ReadAllText(Marker) != InstallMarker)
            throw new IOException("리베라 설치 폴더를 확인해 주세요.");
        CheckDir(Game);
        CheckDir(Cache);
        Directory.CreateDirectory(Cache);
        // A Game folder that lacks the .installed file written at the end of Install was not
        // produced here and is refused.
        if (Directory.Exists(Game) && !File.Exists(Path.Combine(Game, ".installed")))
            throw new IOException("기존 게임 경로를 확인해 주세요.");
        if (maintenance && (!File.Exists(Launcher) || !File.Exists(Path.Combine(Game, ".installed"))))
            throw new IOException("설치된 게임을 찾을 수 없습니다.");
        // Opening both executables with no sharing throws an IOException while either is in use,
        // which stops the run before anything is changed. The empty bodies are intended.
        string game = Path.Combine(Game, "Ashwatch.exe");
        if (File.Exists(game)) using (File.Open(game, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
        {
        }
        if (File.Exists(Launcher)) using (File.Open(Launcher, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
        {
        }
    }

    static void Download(Entry part, HttpClient web, CancellationToken ct)
    {
        string path = part.Local;
        // A block already cached from an earlier interrupted run is kept.
        if (Valid(path, part)) return;
        string temp = path + ".partial";
        // Three attempts in total: after the first and second failures it waits 1200 ms and then
        // 2400 ms, and the third failure is rethrown. Waiting on the token's handle ends the pause
        // early on cancellation.
        for (int attempt = 0; ; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                if (File.Exists(temp)) File.Delete(temp);
                using (HttpResponseMessage response = web.GetAsync(BaseUrl + part.Hash + ".bin", ct).GetAwaiter().GetResult())
                {
                    response.EnsureSuccessStatusCode();
                    // Writes to a .partial file that is moved into place only after its size and
                    // hash match, so a cache file under its final name is always complete.
                    using (FileStream file = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) response.Content.CopyToAsync(file).GetAwaiter().GetResult();
                }
                if (!Valid(temp, part)) throw new InvalidDataException("다운로드 검증에 실패했습니다.");
                if (File.Exists(path)) File.Delete(path);
                File.Move(temp, path);
                return;
            }
            catch (Exception)
            {
                if (File.Exists(temp)) File.Delete(temp);
                if (attempt >= 2) throw;
                ct.WaitHandle.WaitOne(1200 * (attempt + 1));
            }
        }
    }

    static void Fetch(Action<int, string> progress, CancellationToken ct)
    {
        long done = 0;
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        ServicePointManager.DefaultConnectionLimit = 4;
        // Redirects are not followed, so only the configured base URL is contacted.
        using (HttpClient web = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }))
        {
            web.Timeout = TimeSpan.FromMinutes(3);
            // Matches the largest compressed block size that Catalog allows.
            web.MaxResponseContentBufferSize = 26214400;
            web.DefaultRequestHeaders.UserAgent.ParseAdd("LiberaInstaller/1.0");
            Parallel.ForEach(Missing, new ParallelOptions { MaxDegreeOfParallelism = 3, CancellationToken = ct }, part =>
            {
                Download(part, web, ct);
                // The lock serialises the shared counter and the progress calls. Download progress
                // covers 25 to 73 percent; for example, half of fetchSize done gives 25 + 24 = 49.
                lock (files) { done += part.Bytes; progress(25 + (int)(done * 48 / fetchSize), "필요한 파일 다운로드   " + MB(done) + " / " + MB(fetchSize) + " MB"); }
            });
        }
    }

    static string MB(long size) => (size / 1000000.0).ToString("N0");

    /// <summary>
    /// The decompressed blocks, taken in catalog order, form the concatenation of all files in
    /// catalog order. Each file is cut from this stream by its Bytes, so a file may span blocks and
    /// a block may hold several files.
    /// </summary>
    static void Expand(string folder, Action<int, string> progress, CancellationToken ct)
    {
        // The 20 MiB reuse buffer matches the largest decompressed block length allowed by
        // Catalog, so LocalBlock can place any block in it.
        byte[] copy = new byte[256 * 1024], reuse = new byte[20 * 1024 * 1024];
        int current = 0;
        long remain = 0, written = 0;
        FileStream output = null;
        try
        {
            foreach (Entry part in blocks)
            {
                using (Stream input = Source(part, reuse, ct))
                {
                    long count = long.Parse(part.Name);
                    while (count > 0)
                    {
                        ct.ThrowIfCancellationRequested();
                        if (output == null)
                        {
                            string path = Path.Combine(folder, files[current].Name);
                            Directory.CreateDirectory(Path.GetDirectoryName(path));
                            // CreateNew works because the target is always a new staging folder,
                            // and it fails if a catalog name repeats.
                            output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                            remain = files[current].Bytes;
                        }
                        if (remain > 0)
                        {
                            int n = input.Read(copy, 0, (int)Math.Min(Math.Min(count, remain), copy.Length));
                            // A block that ends before its declared length is treated as corrupt
                            // data.
                            if (n <= 0) throw new InvalidDataException();
                            output.Write(copy, 0, n);
                            remain -= n;
                            written += n;
                            count -= n;
                        }
                        if (remain == 0)
                        {
                            output.Dispose();
                            output = null;
                            // Each file is hashed as soon as its last byte is written, so a bad
                            // block fails the run before the folder is swapped in.
                            if (!Valid(Path.Combine(folder, files[current].Name), files[current])) throw new InvalidDataException("압축 해제 검증에 실패했습니다.");
                            current++;
                        }
                    }
                    // The block must end exactly at its declared length; trailing data is
                    // rejected.
                    if (input.ReadByte() != -1) throw new InvalidDataException();
                    // Install progress covers 73 to 99 percent of the bar.
                    progress(73 + (int)(written * 26 / installSize), "게임 파일 설치 및 검증   " + MB(written) + " / " + MB(installSize) + " MB");
                }
            }
            if (current != files.Count || written != installSize) throw new InvalidDataException();
        }
        finally { if (output != null) output.Dispose(); }
    }


    /// <summary>
    /// Deletes only the files the catalog lists, then directories that became empty. Other files
    /// survive, and the folder itself is removed only when nothing is left.
    /// </summary>
    static void EraseKnown(string folder)
    {
        CheckDir(folder);
        foreach (Entry part in files)
        {
            string path = Path.Combine(folder, part.Name);
            CheckDir(Path.GetDirectoryName(path));
            if (File.Exists(path)) File.Delete(path);
        }
        foreach (Entry part in files)
            for (string dir = Path.GetDirectoryName(Path.Combine(folder, part.Name)); dir != folder && Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any(); dir = Path.GetDirectoryName(dir))
                Directory.Delete(dir);
        File.Delete(Path.Combine(folder, ".installed"));
        if (!Directory.EnumerateFileSystemEntries(folder).Any()) Directory.Delete(folder);
    }

    static void Install(Action<int, string> progress, CancellationToken ct, bool desktop)
    {
        Prepare();
        Plan(progress, ct);
        // In maintenance mode, a scan that finds every file intact ends here without downloading
        // or replacing anything.
        if (maintenance && damaged == 0) { progress(100, "무결성 검사 완료   ·   " + files.Count + "개 파일 모두 정상"); return; }
        // Counts only blocks that still have to be downloaded, because cached blocks that are
        // already valid take no new space.
        long pending = blocks.Where(p => !p.Reuse && !Valid(p.Local, p)).Sum(p => p.Bytes);
        // Requires room for the staged copy, the pending downloads and a 200000000-byte margin.
        if (new DriveInfo(Path.GetPathRoot(root)).AvailableFreeSpace < installSize + pending + 200000000) throw new IOException("여유 공간을 4GB 이상 확보해 주세요.");
        Fetch(progress, ct);
        // Random names keep staging and backup folders from colliding with earlier runs.
        string work = Path.Combine(root, "Install-" + Guid.NewGuid().ToString("N"));
        string backup = Path.Combine(root, "Previous-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);
        try
        {
            Expand(work, progress, ct);
            ct.ThrowIfCancellationRequested();
            File.WriteAllText(Path.Combine(work, ".installed"), InstallMarker);
            // The current Game folder is moved aside before the staged folder takes its name. If
            // that move fails, the backup is moved back so an install stays in place.
            if (Directory.Exists(Game)) Directory.Move(Game, backup);
            try { Directory.Move(work, Game); }
            catch { if (Directory.Exists(backup)) Directory.Move(backup, Game); throw; }
        }
        finally { if (Directory.Exists(work)) EraseKnown(work); }
        // The backup is erased only after the new Game folder is in place.
        if (Directory.Exists(backup)) EraseKnown(backup);
        // Every cached block is deleted by hash. Blocks that were reused never had a cache file.
        foreach (Entry part in blocks) File.Delete(part.Local);
        if (!Directory.EnumerateFileSystemEntries(Cache).Any()) Directory.Delete(Cache);
        // An install from the embedded catalog drops the one a repair or update saved.
        if (maintenance) File.WriteAllText(Applied, release.Catalog); else File.Delete(Applied);
        if (!maintenance) Register(desktop);
        progress(100, maintenance ? repair ? "복구 완료   ·   " + damaged + "개 파일 복구" : "업데이트 완료   ·   로그인 화면을 여는 중" : "설치가 완료되었습니다.");
    }

    static string Link(Environment.SpecialFolder target) => Path.Combine(Environment.GetFolderPath(target), "리베라.lnk");

    static void Shortcut(Environment.SpecialFolder folder, bool remove)
    {
        // With remove set, a missing link means there is nothing to do.
        string link = Link(folder);
        if (remove && !File.Exists(link)) return;
        dynamic shell = Microsoft.VisualBasic.Interaction.CreateObject("WScript.Shell");
        dynamic shortcut = shell.CreateShortcut(link);
        // A link that points somewhere other than this launcher is left alone. The exception is a
        // create call where the link points to the launcher of the previously registered install,
        // so moving the install updates old shortcuts.
        if (File.Exists(link) && !SamePath(Launcher, shortcut.TargetPath) && (remove || previous == null || !SamePath(shortcut.TargetPath, Path.Combine(previous, "Game", "Libera.exe")))) return;
        if (remove) { File.Delete(link); return; }
        shortcut.TargetPath = Launcher;
        shortcut.WorkingDirectory = Game;
        shortcut.IconLocation = Launcher + ",0";
        shortcut.Save();
    }

    static void Register(bool desktop)
    {
        string uninstaller = Path.Combine(root, "LiberaSetup.exe");
        // The running executable is copied into the root to serve as the uninstaller, unless it
        // already runs from that path.
        if (!Self.Equals(uninstaller, StringComparison.OrdinalIgnoreCase)) File.Copy(Self, uninstaller, true);
        Shortcut(Environment.SpecialFolder.Programs, false);
        if (desktop) Shortcut(Environment.SpecialFolder.DesktopDirectory, false);
        using (RegistryKey uninstall = Registry.CurrentUser.CreateSubKey(RegKey))
        {
            uninstall.SetValue("DisplayName", "리베라 (LIBERA)");
            uninstall.SetValue("DisplayIcon", Launcher);
            uninstall.SetValue("InstallLocation", root);
            // The value is written in kilobytes.
            uninstall.SetValue("EstimatedSize", (int)(installSize / 1024));
            uninstall.SetValue("Publisher", "LIBERA");
            uninstall.SetValue("URLInfoAbout", "https://downloads.example/");
            uninstall.SetValue("UninstallString", "\"" + uninstaller + "\" --remove");
        }
    }

    static void Remove()
    {
        // Without a matching marker in the resolved root, uninstall quietly does nothing.
        if (!File.Exists(Marker) || File.ReadAllText(Marker) != InstallMarker) return;
        if (MessageBox.Show("리베라 게임과 바로가기를 제거할까요?\n계정, 캐릭터와 개인 설정은 보존됩니다.", Product, MessageBoxButtons.YesNo) != DialogResult.Yes) return;
        if (File.Exists(Applied)) Catalog(File.ReadAllText(Applied));
        Prepare();
        if (Directory.Exists(Game)) EraseKnown(Game);
        // Also removes .partial files left by an interrupted download.
        foreach (Entry part in blocks) { File.Delete(part.Local); File.Delete(part.Local + ".partial"); }
        if (!Directory.EnumerateFileSystemEntries(Cache).Any()) Directory.Delete(Cache);
        Shortcut(Environment.SpecialFolder.Programs, true);
        Shortcut(Environment.SpecialFolder.DesktopDirectory, true);
        // The uninstall entry is deleted only when it still points at this root, so an entry for
        // another install location survives.
        if (SamePath(root, Registered())) Registry.CurrentUser.DeleteSubKey(RegKey, false);
        MessageBox.Show("게임 파일을 제거했습니다.", Product);
    }

    Setup()
    {
        Text = "리베라  ·  Windows 설치";
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(550, 430);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(11, 19, 27);
        ForeColor = Color.FromArgb(237, 218, 181);
        Font = new Font("Malgun Gothic", 10);
        Icon = Icon.ExtractAssociatedIcon(Self);

        PictureBox logo = new PictureBox { Image = Image.FromStream(Resource("Logo")), SizeMode = PictureBoxSizeMode.Zoom };
        logo.SetBounds(140, 20, 270, 129);
        Label subtitle = new Label { Text = "수문마을의 기사   ·   Windows 64비트", TextAlign = ContentAlignment.MiddleCenter };
        subtitle.SetBounds(16, 156, 518, 28);
        Label folderInfo = new Label { Text = maintenance ? "검증을 마친 뒤 게임 파일에 적용합니다." : root, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.Silver };
        folderInfo.SetBounds(18, 185, 514, 25);
        shortcut.Text = "바탕 화면에 바로가기 만들기";
        shortcut.Checked = true;
        shortcut.SetBounds(158, 218, 292, 30);
        status.Text = "내려받기 " + MB(downloadSize) + " MB    ·    설치 중 여유 공간 4 GB 권장";
        status.TextAlign = ContentAlignment.MiddleCenter;
        status.SetBounds(15, 251, 520, 44);
        bar.SetBounds(43, 306, 464, 10);
        action.Text = File.Exists(Launcher) ? "업데이트 및 복구" : "설치 시작";
        action.BackColor = Color.FromArgb(229, 191, 128);
        action.ForeColor = BackColor;
        action.FlatStyle = FlatStyle.Flat;
        action.SetBounds(140, 348, 270, 51);
        if (maintenance)
        {
            Text = repair ? "리베라  ·  게임 파일 무결성 검사" : "리베라  ·  자동 업데이트";
            subtitle.Text = repair ? "게임 파일 검사 및 복구" : "리베라 업데이트";
            status.Text = "최신 배포 정보를 확인하고 있습니다…";
            shortcut.Visible = false;
            action.Text = "취소";
            // In maintenance mode the work starts as soon as the window appears, and the button
            // serves only to cancel.
            Shown += Start;
        }
        else
        {
            folderInfo.Visible = false;
            ConfigureLocation();
        }
        // One handler serves every button state: start, cancel, or launching after completion. See
        // Start.
        action.Click += Start;
        // While a run is in progress, closing the window only requests cancellation. The form
        // closes once the run has finished and pending is cleared.
        FormClosing += (s, e) => { if (pending != null) { pending.Cancel(); e.Cancel = true; } };
        Controls.AddRange(new Control[] { logo, subtitle, folderInfo, shortcut, status, bar, action });
    }

    async void Start(object sender, EventArgs args)
    {
        // After a successful run the button launches the game instead of starting another run.
        if (complete) { FinishUpdate(); return; }
        // A second click during a run requests cancellation and disables the button until the
        // finally block enables it again.
        if (pending != null) { pending.Cancel(); action.Enabled = false; return; }
        if (!maintenance)
        {
            if (!ConfirmLocation()) return;
            SetEditable(false);
            bar.Value = 0;
            status.Text = "설치 폴더를 준비하고 있습니다…";
        }
        shortcut.Enabled = false;
        action.Text = maintenance ? "취소" : "설치 일시 중지";
        pending = new CancellationTokenSource();
        bool desktop = shortcut.Checked;
        try
        {
            // In maintenance mode the worker waits for the game client to release its mutex and
            // switches to the release catalog before installing. After a successful run it records
            // the release serial in the root. Progress calls are marshalled to the UI thread
            // through BeginInvoke.
            await Task.Run(() => { if (maintenance) { WaitForLauncher(); UseRelease(Release.Latest(root)); } Install((v, s) => BeginInvoke(new Action(() => { bar.Value = v; status.Text = s; })), pending.Token, desktop); if (maintenance) File.WriteAllText(Path.Combine(root, ".release"), release.Serial.ToString()); });
            complete = true;
            action.Text = maintenance ? "로그인 화면으로" : "리베라 런처 열기";
            if (maintenance && !repair)
            {
                action.Enabled = false;
                // An update finishes and opens the launcher by itself after a short pause. A
                // repair waits for a click.
                await Task.Delay(550);
                BeginInvoke(new Action(FinishUpdate));
            }
        }
        catch (Exception e)
        {
            // The message of an IOException is shown as it is, because the messages thrown in this
            // class are written for the user.
            status.Text = pending.IsCancellationRequested ? "설치를 멈췄습니다. 받은 파일은 다시 사용할 수 있습니다." : e is IOException ? e.Message : "설치에 실패했습니다. 게임 종료 후 연결과 설치 공간을 확인해 주세요.";
            if (maintenance)
            {
                status.Text = pending.IsCancellationRequested ? "작업을 중지했습니다. 기존 게임은 그대로 유지됩니다." : "파일을 확인하지 못했습니다. 게임을 종료하고 연결과 여유 공간을 확인해 주세요.";
                action.Text = "다시 시도";
            }
            else
            {
                if (e is UnauthorizedAccessException) status.Text = "쓰기 권한이 있는 다른 폴더를 선택하세요.";
                action.Text = "이어서 설치";
                shortcut.Enabled = true;
                SetEditable(true);
            }
        }
        finally { pending.Dispose(); pending = null; action.Enabled = true; }
    }

    [STAThread]
    static int Main(string[] args)
    {
        ReadCatalog();
        // Exactly one argument is recognised; any other argument list runs a normal install.
        maintenance = args.Length == 1 && (args[0] == "--repair" || args[0] == "--update");
        repair = maintenance && args[0] == "--repair";
        bool firstInstance;
        // A named mutex in the session namespace keeps two installers from running at once. A
        // second instance exits with code 1.
        using (Mutex once = new Mutex(true, "Local\\LiberaInstaller", out firstInstance))
        {
            if (!firstInstance) return 1;
            Application.EnableVisualStyles();
            try
            {
                bool remove = args.Length == 1 && args[0] == "--remove";
                previous = Registered();
                // Repair, update and uninstall must run from inside an owned install root. See
                // ResolveRoot.
                root = ResolveRoot(Self, previous, maintenance || remove);
                if (remove) Remove(); else Application.Run(new Setup());
                return 0;
            }
            catch { MessageBox.Show("리베라를 종료한 뒤 다시 시도해 주세요.", Product); return 1; }
        }
    }

    static bool IsDigest(string s) => Regex.IsMatch(s, @"\A[A-F0-9]{64}\z");

    /// <summary>
    /// Line format: F|hash|size|relativePath for files, or
    /// B|compressedHash|compressedSize|rawLength|rawHash for blocks. Any malformed line rejects the
    /// whole catalog.
    /// </summary>
    static void Catalog(string data)
    {
        files.Clear();
        blocks.Clear();
        names.Clear();
        installSize = downloadSize = 0;
        using (StringReader list = new StringReader(data))
            while (list.Peek() != -1)
            {
                string[] fields = list.ReadLine().Split('|');
                if (fields.Length < 4 || !IsDigest(fields[1])) throw new InvalidDataException();
                Entry entry = new Entry(fields);
                if (entry.Bytes <= 0 || entry.Bytes > 8589934592) throw new InvalidDataException();
                if (fields[0] == "F")
                {
                    string name = entry.Name.Replace('/', '\\');
                    // Rejects rooted or duplicate paths, empty segments, segments with trailing
                    // spaces or dots, and invalid characters. It also rejects any path that does
                    // not resolve strictly inside Game, so a name like ..\x fails.
                    if (fields.Length != 4 || Path.IsPathRooted(name) || !names.Add(name) || name.Split('\\').Any(x => x.Length == 0 || x != x.TrimEnd(' ', '.') || x.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) || !Path.GetFullPath(Path.Combine(Game, name)).StartsWith(Game + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException();
                    entry.Name = name;
                    files.Add(entry);
                    installSize = checked(installSize + entry.Bytes);
                }
                else
                {
                    long raw = long.Parse(entry.Name);
                    // The raw block length is capped at 20971520, the size of the reuse buffer.
                    // The compressed size is capped at the HTTP buffer limit.
                    if (fields[0] != "B" || fields.Length != 5 || !IsDigest(fields[4]) || raw <= 0 || raw > 20971520 || entry.Bytes > 26214400) throw new InvalidDataException();
                    entry.RawHash = fields[4];
                    blocks.Add(entry);
                    downloadSize = checked(downloadSize + entry.Bytes);
                }
            }
        // The blocks must decompress to exactly installSize bytes, or Expand's split into files
        // would not line up.
        if (!files.Any() || !blocks.Any() || installSize != blocks.Sum(p => long.Parse(p.Name)) || !names.Contains("Libera.exe") || !names.Contains("Ashwatch.exe")) throw new InvalidDataException();
    }

    static void UseRelease(Release signed)
    {
        Catalog(signed.Catalog);
        // The two hashes carried by the release must match its catalog entries. Single throws if
        // either name is missing.
        if (files.Single(f => f.Name == "Libera.exe").Hash != signed.LauncherHash || files.Single(f => f.Name == "Ashwatch_Data\\Managed\\Assembly-CSharp.dll").Hash != signed.ClientHash) throw new InvalidDataException();
        release = signed;
    }

    static void CheckExisting(Entry file)
    {
        string path = Path.Combine(Game, file.Name);
        CheckDir(Path.GetDirectoryName(path));
        if (File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new IOException("게임 폴더의 연결 파일을 확인해 주세요.");
    }

    /// <summary>
    /// Rebuilds a block's decompressed bytes from the installed files, starting at First and
    /// Offset, and reports whether their SHA-256 matches RawHash. A missing or short file gives
    /// false.
    /// </summary>
    static bool LocalBlock(Entry part, byte[] buffer, CancellationToken ct)
    {
        int current = part.First, filled = 0, count = int.Parse(part.Name);
        long skip = part.Offset;
        while (filled < count)
        {
            ct.ThrowIfCancellationRequested();
            Entry file = files[current++];
            string path = Path.Combine(Game, file.Name);
            // Only the first file is read from Offset; skip is reset to 0 for the files that
            // follow.
            int need = (int)Math.Min(file.Bytes - skip, count - filled);
            if (!File.Exists(path)) return false;
            using (FileStream input = File.OpenRead(path))
            {
                if (input.Length < skip + need) return false;
                input.Position = skip;
                while (need > 0)
                {
                    int n = input.Read(buffer, filled, need);
                    if (n <= 0) return false;
                    filled += n;
                    need -= n;
                }
            }
            skip = 0;
        }
        using (SHA256 hash = SHA256.Create()) return BitConverter.ToString(hash.ComputeHash(buffer, 0, count)).Replace("-", "") == part.RawHash;
    }

    /// <summary>
    /// First marks which installed files are intact. Then, for each block, it records where the
    /// block starts in the file sequence and whether the block can be rebuilt locally.
    /// </summary>
    static void Plan(Action<int, string> progress, CancellationToken ct)
    {
        damaged = 0;
        int current = 0;
        long offset = 0, scanned = 0;
        bool existing = Directory.Exists(Game);
        foreach (Entry file in files)
        {
            ct.ThrowIfCancellationRequested();
            CheckExisting(file);
            // On a fresh install no file exists, so all files count as damaged and the integrity
            // scan reports no progress.
            file.Reuse = existing && Valid(Path.Combine(Game, file.Name), file);
            if (!file.Reuse) damaged++;
            scanned += file.Bytes;
            if (existing) progress((int)(scanned * 25 / installSize), "게임 파일 무결성 검사   " + MB(scanned) + " / " + MB(installSize) + " MB");
        }
        byte[] buffer = null;
        foreach (Entry part in blocks)
        {
            ct.ThrowIfCancellationRequested();
            part.First = current;
            part.Offset = offset;
            long count = long.Parse(part.Name);
            bool reuse = true;
            // Example: files of 30 and 50 bytes, with a 60-byte block. File 0 is used up at offset
            // 30, so current becomes 1 and offset 0. Then 30 bytes of file 1 are taken, and the
            // next block starts at First 1, Offset 30.
            while (count > 0)
            {
                Entry file = files[current];
                reuse &= file.Reuse;
                long used = Math.Min(count, file.Bytes - offset);
                count -= used;
                offset += used;
                if (offset == file.Bytes) { offset = 0; current++; }
            }
            part.Reuse = reuse;
            // A block that touches a damaged file may still be intact if the damage lies outside
            // its range, so its bytes are hashed directly.
            if (!part.Reuse && existing)
            {
                if (buffer == null) buffer = new byte[20 * 1024 * 1024];
                part.Reuse = LocalBlock(part, buffer, ct);
            }
        }
        fetchSize = Missing.Sum(p => p.Bytes);
    }

    static Stream Source(Entry part, byte[] reuse, CancellationToken ct)
    {
        if (part.Reuse)
        {
            // The installed files are read again at expand time; if they changed after Plan, the
            // run stops.
            if (!LocalBlock(part, reuse, ct)) throw new IOException("검사 중 파일이 변경되었습니다. 다시 시도해 주세요.");
            // The stream wraps the shared buffer, so it must be fully read before the next call.
            // Expand handles blocks one at a time.
            return new MemoryStream(reuse, 0, int.Parse(part.Name), false);
        }
        return new System.IO.Compression.GZipStream(File.OpenRead(part.Local), System.IO.Compression.CompressionMode.Decompress);
    }

    static void WaitForLauncher()
    {
        using (Mutex app = new Mutex(false, "Local\\LiberaWindowsClient"))
        {
            // Waits up to 15 seconds for the named client mutex. An abandoned mutex still counts
            // as acquired, and it is released at once because it serves only as a signal.
            try { if (!app.WaitOne(15000)) throw new IOException("게임과 런처를 종료하고 다시 시도해 주세요."); }
            catch (AbandonedMutexException) { }
            app.ReleaseMutex();
        }
    }

    void FinishUpdate()
    {
        // Starting from Launcher relies on root, which Start's maintenance run or ConfirmLocation
        // has set.
        Process.Start(new ProcessStartInfo(Launcher) { WorkingDirectory = Game, UseShellExecute = false });
        Close();
    }

    static bool SamePath(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Accepts only drive-letter absolute paths and always returns a folder named Libera. For
    /// example, D:\Games gives D:\Games\Libera, D: gives D:\Libera, and D:\Games\Libera stays the
    /// same.
    /// </summary>
    static string Destination(string input)
    {
        string value = input.Trim().Trim('"').Replace('/', '\\');
        // Where paths have no drive (VolumeSeparatorChar is '/'), a rooted path counts as on drive C:.
        if (Path.VolumeSeparatorChar == '/' && value.StartsWith("\\")) value = "C:" + value;
        if (value.Length < 2 || !char.IsLetter(value[0]) || value[1] != ':' || (value.Length > 2 && value[2] != '\\')) throw new IOException("드라이브 또는 전체 경로를 입력하세요.  예) D:\\Games");
        if (value.Length == 2) value += "\\";
        foreach (string part in value.Substring(3).Split('\\')) if (part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || part.EndsWith(".") || part.EndsWith(" ")) throw new IOException("폴더 이름을 확인해 주세요.");
        string full = Path.GetFullPath(Path.VolumeSeparatorChar == '/' ? value.Substring(2) : value);
        // Trailing separators are trimmed, except on a bare drive root such as D:\, whose file
        // name is empty.
        if (full.Length > 3) full = full.TrimEnd('\\');
        return SamePath(Path.GetFileName(full), "Libera") ? Path.Combine(Path.GetDirectoryName(full), "Libera") : Path.Combine(full, "Libera");
    }

    static bool Owned(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        try
        {
            // Only a path already in Destination's canonical form counts, so an owned root always
            // ends in Libera.
            if (!SamePath(Destination(path), path)) return false;
            CheckDir(path);
            string marker = Path.Combine(path, ".libera-install");
            return File.Exists(marker) && File.ReadAllText(marker) == InstallMarker;
        }
        catch { return false; }
    }

    static string Registered()
    {
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegKey))
        {
            string path = key == null ? null : key.GetValue("InstallLocation") as string;
            return Owned(path) ? path : null;
        }
    }

    /// <summary>
    /// The executable's own folder wins, because Register places the uninstaller copy there. After
    /// that comes the registered location, then the default.
    /// </summary>
    static string ResolveRoot(string executable, string registered, bool localOnly)
    {
        string local = Path.GetDirectoryName(executable);
        if (Owned(local)) return local;
        if (localOnly) throw new IOException("설치된 리베라 폴더를 확인해 주세요.");
        return Owned(registered) ? registered : DefaultRoot;
    }

    static string ValidateDestination(string input)
    {
        string path = Destination(input);
        DriveInfo drive = new DriveInfo(Path.GetPathRoot(path));
        if (!drive.IsReady || (drive.DriveType != DriveType.Fixed && drive.DriveType != DriveType.Removable)) throw new IOException("사용 가능한 로컬 드라이브를 선택하세요.");
        // The 42 characters cover a separator, Install- plus a 32-digit GUID, and another
        // separator, so the longest staged file stays under 260 characters.
        if (path.Length + 42 + files.Max(f => f.Name.Length) >= 260) throw new IOException("더 짧은 설치 경로를 선택하세요.");
        CheckDir(path);
        // A marker in any ancestor folder means the target lies inside another install.
        for (DirectoryInfo parent = Directory.GetParent(path); parent != null; parent = parent.Parent)
            if (File.Exists(Path.Combine(parent.FullName, ".libera-install"))) throw new IOException("다른 리베라 설치 폴더 안에는 설치할 수 없습니다.");
        // A non-empty target folder is accepted only when it is already an owned install, which
        // the run then updates or repairs.
        if (File.Exists(path) || (Directory.Exists(path) && Directory.EnumerateFileSystemEntries(path).Any() && !Owned(path))) throw new IOException("기존 Libera 폴더에 다른 파일이 있습니다. 다른 위치를 선택하세요.");
        return path;
    }

    void SetEditable(bool value) { folder.Enabled = browse.Enabled = reset.Enabled = value; }

    void SetLocation(string path)
    {
        folder.Text = path;
        folder.Select(folder.Text.Length, 0);
        folder.ScrollToCaret();
    }

    void PreviewLocation()
    {
        try
        {
            string path = Destination(folder.Text);
            // The button reads as update when the chosen location already holds a launcher.
            bool update = File.Exists(Path.Combine(path, "Game", "Libera.exe"));
            action.Text = update ? "업데이트 및 복구" : "설치 시작";
            hint.Text = "설치 위치   " + path;
            hint.ForeColor = Color.FromArgb(220, 201, 163);
        }
        catch
        {
            hint.Text = "드라이브나 상위 폴더를 입력하세요.  예) D:\\Games";
            hint.ForeColor = Color.Silver;
        }
    }

    void ConfigureLocation()
    {
        ClientSize = new Size(550, 522);
        Label label = new Label { Text = "설치 폴더", TextAlign = ContentAlignment.MiddleLeft };
        label.SetBounds(40, 185, 108, 32);
        reset.Text = "기본값";
        reset.SetBounds(435, 185, 75, 31);
        browse.Text = "찾아보기";
        browse.SetBounds(406, 224, 104, 36);
        foreach (Button button in new[] { browse, reset })
        {
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderColor = Color.FromArgb(104, 96, 79);
            button.BackColor = Color.FromArgb(27, 37, 47);
        }
        folder.SetBounds(42, 229, 350, 27);
        folder.BorderStyle = BorderStyle.FixedSingle;
        folder.BackColor = Color.FromArgb(23, 34, 44);
        folder.ForeColor = Color.White;
        folder.AccessibleName = "설치 경로";
        folder.TabIndex = 0;
        browse.TabIndex = 1;
        reset.TabIndex = 2;
        shortcut.TabIndex = 3;
        action.TabIndex = 4;
        hint.SetBounds(40, 264, 470, 26);
        hint.AutoEllipsis = true;
        Label note = new Label { Text = "선택한 위치에 Libera 폴더가 자동으로 생성됩니다.", ForeColor = Color.Silver };
        note.SetBounds(40, 292, 470, 24);
        folder.TextChanged += (s, e) => PreviewLocation();
        reset.Click += (s, e) => SetLocation(DefaultRoot);
        browse.Click += (s, e) =>
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                dialog.Description = "설치할 드라이브나 상위 폴더를 선택하세요. Libera 폴더는 자동 생성됩니다.";
                // Opens the dialog at the resolved folder, or at its parent when the folder does
                // not exist yet. Errors leave the dialog's default start folder.
                try { string f = Destination(folder.Text); dialog.SelectedPath = Directory.Exists(f) ? f : Path.GetDirectoryName(f); } catch { }
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    try { SetLocation(Destination(dialog.SelectedPath)); }
                    catch { status.Text = "로컬 드라이브의 폴더를 선택하세요."; }
                }
            }
        };
        shortcut.Top = 319;
        status.Top = 349;
        bar.Top = 403;
        action.Top = 445;
        Controls.AddRange(new Control[] { label, folder, browse, reset, hint, note });
        AcceptButton = action;
        SetLocation(root);
    }

    bool ConfirmLocation()
    {
        try
        {
            string updated = ValidateDestination(folder.Text);
            SetLocation(updated);
            // When a launcher exists at a different registered location, moving needs
            // confirmation, and the default answer is No. Declining keeps root unchanged.
            if (previous != null && !SamePath(previous, updated) && File.Exists(Path.Combine(previous, "Game", "Libera.exe")) && MessageBox.Show(this, "다른 폴더에 설치된 리베라가 있습니다.\n기존 파일은 그대로 두고 바로가기와 앱 등록을 새 위치로 변경할까요?\n\n" + updated, "설치 위치 변경", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return false;
            root = updated;
            return true;
        }
        catch (IOException e) { status.Text = e.Message; }
        catch (UnauthorizedAccessException) { status.Text = "쓰기 권한이 있는 다른 폴더를 선택하세요."; }
        catch { status.Text = "설치 경로를 확인해 주세요."; }
        return false;
    }
}
