/*
 * Builds a command-line tool on System.CommandLine that packs Commodore 64 PRG files into a
 * self-extracting program, a chain of stages, bare packed data, an indexed archive or 6asm source,
 * and also inspects, benchmarks and unpacks them. Option objects are created once and added to
 * several commands, so a shared flag such as --effort has the same spelling and default wherever
 * it appears. Each handler reads its parsed values and turns address and byte strings into numbers
 * through ParseAddress and ParseByte. It then picks compressor and decompressor cores with
 * ResolveAlgorithm, hands off to a builder, and saves the result with a one-line summary. Nothing
 * runs until parser.Invoke; the static helpers after it are local functions of the top-level
 * program that every handler can call. Any exception a handler throws becomes an "error:" line and
 * exit code 1.
 */
using System.CommandLine;
using System.CommandLine.Builder;
using System.CommandLine.Parsing;
using SixPack.Asm;
using SixPack.Core.Benchmark;
using SixPack.Core.Compression;
using SixPack.Core.Compression.BB2;
using SixPack.Core.Compression.LZSA2;
using SixPack.Core.Compression.RLE;
using SixPack.Core.Compression.ZX0;
using SixPack.Core.Output;
using SixCrunch.Commodore.Zx0;

// ---------------------------------------------------------------------------
// 6pack — C64 self-extracting PRG compressor (ZX0, LZSA2, BB2 or RLE)
// ---------------------------------------------------------------------------
var root = new RootCommand("6pack — compressor for the Commodore 64");

// ── shared options ──────────────────────────────────────────────────────────
var effortOpt   = new Option<int>("--effort", () => 9, "Compression effort 1-9 (default: 9 = optimal)") { ArgumentHelpName = "1-9" };
// The factory supplies 9 when -e is absent; every handler still clamps the value to 1..9, so -e 0
// behaves as 1 and -e 20 as 9.
effortOpt.AddAlias("-e");

// A plain bool flag, so its presence alone selects classic gamma; sfx, mem and level copy it into
// BuildOptions.Classic, and unpack uses it only for raw, non-SFX streams.
var classicOpt  = new Option<bool>("--classic",
    "Use classic (non-inverted) Elias gamma  [default: modern/inverted]");

// Null when absent; each command then derives a name beside the first input through
// ResolveOutputPath with its own suffix.
var outputOpt   = new Option<FileInfo?>("--output",
    "Output file path  [default: input stem + mode suffix]");
outputOpt.AddAlias("-o");

var verboseOpt  = new Option<bool>("--verbose",
    "Print compression statistics and memory layout");
verboseOpt.AddAlias("-v");

// Both the factory default and the "?? "zx0"" in each handler yield zx0; ResolveAlgorithm
// lowercases the name, so ZX0 and zx0 are the same, and any other name throws.
var algorithmOpt = new Option<string?>(["--algorithm", "-a"],
    () => "zx0", "Compression algorithm: zx0 (default), rle, lzsa2, bb2");

// ── sfx command ─────────────────────────────────────────────────────────────
var sfx = new Command("sfx",
    "Self-extracting PRG: BASIC stub + decompressor + packed data");

// Each string goes through ParseInputSpec, so the @ suffix may use any form ParseAddress accepts,
// e.g. intro.prg@$2000 or intro.prg@0x2000 or intro.prg@8192.
var sfxInputs = new Argument<string[]>("input.prg[@addr]...",
    "One or more source PRGs to pack.  Append @0x#### to override load address.");
sfxInputs.Arity = ArgumentArity.OneOrMore;

// When absent, sfx first looks for a SYS number in the first input's BASIC line and only then
// falls back to the merged program's load address.
var sysOpt    = new Option<string?>("--sys",
    "Address to JMP after decompression  [default: lowest load address]");
sysOpt.AddAlias("-s");

var effectOpt = new Option<string?>("--effect",
    "Visual effect during decompression: none (default), border-cycle, bg-cycle, border-data, d418-data");
effectOpt.AddAlias("-x");

// Each occurrence is one string; ParseInit walks them in the order given, so presets are added to
// the SfxInit in the order they were typed on the command line.
var initOpt = new Option<string[]?>("--init",
    """
    One-time setup before decompression.  Repeatable; comma-joining also accepted.
      Presets:  border=N, bg=N, fill-screen=N, fill-color=N, jsr=$XXXX
      Raw hex:  0xa9 0x01 0x8d 0x00 0x04  (space-separated 0x-prefixed bytes)
      Example:  --init "border=0,fill-screen=32" --init fill-color=11
    """);
initOpt.AddAlias("-i");
initOpt.Arity = ArgumentArity.ZeroOrMore;

// Switches Build to SfxBuilderBackward and the backward core; only zx0 has a separate backward
// core in ResolveAlgorithm, the others repeat their forward core there.
var backwardOpt  = new Option<bool>(["--backward", "-b"],
    "Use backward (in-place) decompressor — no copy to top of RAM");

// Any value removes the BASIC stub: Build then places code at the address itself rather than
// StubLength bytes past it.
var destOpt = new Option<string?>(["--dest", "-d"],
    "SFX load address  [default: $0801 with BASIC stub; custom = no stub, invoke via JMP/SYS]");

var blankScreenOpt = new Option<bool>("--blank-screen",
    "Blank VIC-II screen ($D011=0) during decompression to hide garbage");

var bankOpt = new Option<string?>("--bank",
    "Processor port ($01) value after decompression  [default: $37]");

// Parsed with ParseAddress and cast to byte, so only the low eight bits of the number survive,
// e.g. $1FF becomes $FF.
var fillOpt = new Option<string?>("--fill",
    "Fill byte for gaps when merging non-contiguous PRGs  [default: $00]");

// Only the value auto reads VICE_EMU and the built-in candidate list; any other value is started
// directly as the program name.
var runOpt = new Option<string?>("--run",
    "Launch the output in an emulator (e.g. x64sc).  Pass the emulator name, or `auto` to try x64sc/x64/vice in order.  Use $VICE_EMU env var to override.");

var watchOpt = new Option<bool>("--watch",
    "Recompress whenever an input file changes.  Useful during development.");

sfx.AddArgument(sfxInputs);
sfx.AddOption(effortOpt);
sfx.AddOption(classicOpt);
sfx.AddOption(outputOpt);
sfx.AddOption(sysOpt);
sfx.AddOption(effectOpt);
sfx.AddOption(initOpt);
sfx.AddOption(verboseOpt);
sfx.AddOption(backwardOpt);
sfx.AddOption(destOpt);
sfx.AddOption(blankScreenOpt);
sfx.AddOption(bankOpt);
sfx.AddOption(fillOpt);
sfx.AddOption(algorithmOpt);
sfx.AddOption(runOpt);
sfx.AddOption(watchOpt);

// Option values are read once here and captured by the local Build function, so every watch-mode
// rebuild uses the same settings but rereads the input files and any custom effect file.
sfx.SetHandler(ctx =>
{
    var inputs       = ctx.ParseResult.GetValueForArgument(sfxInputs);
    // Same clamp as the option comment describes: the value stays within 1..9 before reaching
    // BuildOptions.
    var effort       = Math.Clamp(ctx.ParseResult.GetValueForOption(effortOpt), 1, 9);
    var classic      = ctx.ParseResult.GetValueForOption(classicOpt);
    var output       = ctx.ParseResult.GetValueForOption(outputOpt);
    var sysStr       = ctx.ParseResult.GetValueForOption(sysOpt);
    var effectStr    = ctx.ParseResult.GetValueForOption(effectOpt);
    // An absent --init gives an empty array, which makes ParseInit return null so no init block is
    // attached.
    var initValues   = ctx.ParseResult.GetValueForOption(initOpt) ?? [];
    var verbose      = ctx.ParseResult.GetValueForOption(verboseOpt);
    var backward     = ctx.ParseResult.GetValueForOption(backwardOpt);
    var destStr      = ctx.ParseResult.GetValueForOption(destOpt);
    var blankScreen  = ctx.ParseResult.GetValueForOption(blankScreenOpt);
    var bankStr      = ctx.ParseResult.GetValueForOption(bankOpt);
    var fillStr      = ctx.ParseResult.GetValueForOption(fillOpt);
    var watch        = ctx.ParseResult.GetValueForOption(watchOpt);
    var algoName     = ctx.ParseResult.GetValueForOption(algorithmOpt) ?? "zx0";
    var runEmu       = ctx.ParseResult.GetValueForOption(runOpt);

    // Parse input paths with optional @ADDR suffix
    var parsed        = inputs.Select(p => ParseInputSpec(p)).ToArray();

    // Without --watch a single build runs, and any exception reaches the exception handler
    // installed on the parser.
    if (!watch)
    {
        Build();
        return;
    }

    // --- Watch mode ---
    Console.WriteLine($"watch: monitoring {parsed.Length} input file(s). Ctrl+C to exit.");
    // This first build sits outside the try in the loop, so a failure here ends the command before
    // any watcher is created.
    Build();   // initial build

    // The list holds a reference to each watcher for as long as the endless loop below runs.
    var watchers = new List<FileSystemWatcher>();
    // One event is shared by all watchers: a Changed or Created event on any input sets it, and
    // the loop waits on it.
    var rebuild  = new ManualResetEventSlim(false);
    foreach (var p in parsed)
    {
        var full = new FileInfo(p.Path);
        // Each watcher covers the input's directory with a filter of just its file name; a path
        // without a directory part watches ".".
        var w = new FileSystemWatcher(full.DirectoryName ?? ".", full.Name)
        {
            NotifyFilter = NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
            EnableRaisingEvents = true,
        };
        // Watcher callbacks only set the event, so every build runs on this handler's thread, one
        // at a time.
        w.Changed += (_, __) => rebuild.Set();
        w.Created += (_, __) => rebuild.Set();
        watchers.Add(w);
    }
    while (true)
    {
        // After a wake-up, events arriving during the 100 ms sleep are cleared by Reset, so one
        // save that raises several events yields one rebuild; an event raised later, during Build,
        // leaves the event set and causes another pass.
        rebuild.Wait();
        // debounce: wait 100ms for more events
        Thread.Sleep(100);
        rebuild.Reset();
        Console.WriteLine($"[{DateTime.Now:HH:mm:ss}] change detected, rebuilding...");
        // A failed rebuild prints its message and the loop keeps watching instead of ending the
        // command.
        try { Build(); }
        catch (Exception ex) { Console.Error.WriteLine($"build error: {ex.Message}"); }
    }

    // Runs the pipeline once: effect and init parsing, address options, algorithm cores, loading
    // and merging inputs, choosing the SYS target, patching the decompressor with addresses,
    // building, saving, printing and an optional emulator launch.
    void Build()
    {
        // Parse --init options
        var effect = ParseEffect(effectStr);
        // The init travels with the effect into opts.Effect; it is attached even when the effect
        // kind is None.
        var sfxInit = ParseInit(initValues);
        if (sfxInit is not null) effect = effect.WithInit(sfxInit);

        // Parse --dest
        ushort? destAddr = destStr is not null ? ParseAddress(destStr, 0) : null;

        // Parse --bank
        byte exitBank = bankStr is not null ? (byte)ParseAddress(bankStr, 0x37) : (byte)0x37;

        // decomp is the forward core and decompBwd the backward core; each build uses only the one
        // that --backward selects.
        var (algo, decomp, decompBwd) = ResolveAlgorithm(algoName);

        // Load all input PRGs
        var prgs = parsed.Select(p => LoadPrg(p.Path, p.AddrOverride)).ToArray();

        // Parse --fill (byte val, default 0)
        byte fillByte = fillStr is not null ? (byte)ParseAddress(fillStr, 0) : (byte)0x00;

        // Merge multiple PRGs (or use single as-is)
        var prg = PrgMerger.Merge(prgs, fillByte);

        // Resolve SYS address: an explicit --sys wins; otherwise sniff the
        // first PRG's BASIC stub for "SYS<digits>", else use the load address.
        ushort sysAddr;
        // Order of precedence: explicit --sys, then the SYS number in the first input's BASIC
        // line, then the merged load address. SniffBasicSysAddress returns null unless that input
        // loads at the stub address, so an @ override on the first input turns sniffing off.
        if (sysStr is not null)
        {
            sysAddr = ParseAddress(sysStr, prg.LoadAddress);
        }
        else
        {
            var sniffed = SniffBasicSysAddress(prgs[0]); // sniff from first PRG's BASIC stub
            sysAddr = sniffed ?? prg.LoadAddress;
            if (sniffed.HasValue && verbose)
                Console.Error.WriteLine($"note: sniffed SYS ${sniffed.Value:X4} from BASIC line");
        }

        // Verbose is Console.Out or null, so builders print statistics only when -v is given.
        var opts = new BuildOptions
        {
            Effort       = effort,
            Classic      = classic,
            Verbose      = verbose ? Console.Out : null,
            Effect       = effect,
            DestAddress  = destAddr,
            BlankScreen  = blankScreen,
            ExitBank     = exitBank,
            Algorithm    = algo,
        };

        // Without --dest the code starts right after the BASIC stub: with the stub at $0801 and 12
        // bytes long, as the info command's comment lays out, forwardDest is $080D, the SYS 2061
        // target. With --dest $C000 no stub is written and forwardDest is $C000.
        ushort destAddrV = destAddr ?? BasicStub.LoadAddress;
        int dstOff       = destAddr is null ? BasicStub.StubLength : 0;
        ushort forwardDest = (ushort)(destAddrV + dstOff);

        // These stay null and zero when no effect is chosen, and the builders receive them that
        // way.
        byte[]? effectRoutine = null;
        int effectDataSize    = 0;

        PrgFile result;
        // The backward branch patches with sysAddr and forwardDest but not prg.LoadAddress, unlike
        // the forward patch below.
        if (backward)
        {
            // build routine first (size + bytes), then patch with effect addrs.
            byte[] bwdPatched;
            // The routine is built first because its length and data size are both needed to patch
            // the decompressor before the SFX is assembled.
            if (effect.Kind != SfxEffectKind.None)
            {
                (effectDataSize, effectRoutine) = effect.BuildRoutine();
                // The effect routine follows a 66-byte init and the backward core, e.g. base $080D
                // with a 300-byte core gives $080D + 66 + 300 = $097B.
                ushort effectAddr   = (ushort)(destAddrV + dstOff + 66 + decompBwd.Size);
                // $0200 when the effect carries data bytes, otherwise $0100.
                ushort effectBuffer = (ushort)(effectDataSize > 0 ? 0x200 : 0x100);
                // The (byte) cast keeps only the low eight bits of the routine length.
                bwdPatched = DecompressorBackward.GetPatchedForEffect(sysAddr, effectAddr, (byte)effectRoutine.Length, effectBuffer, forwardDest, decompBwd);
            }
            else
                bwdPatched = DecompressorBackward.GetPatched(sysAddr, forwardDest, decompBwd);
            // With no effect, effectRoutine is null and effectDataSize is 0 here.
            result = SfxBuilderBackward.Build(prg, bwdPatched, opts, effectRoutine, effectDataSize);
        }
        else
        {
            // build routine first (size + bytes), then patch with effect addrs.
            byte[] fwdPatched;
            if (effect.Kind != SfxEffectKind.None)
            {
                (effectDataSize, effectRoutine) = effect.BuildRoutine();
                // The forward layout has an 88-byte init before the core, the same 88 prefix that
                // DetectAlgoFromPrgData tries, where it reads the routine length back from operand
                // 73.
                ushort effectAddr   = (ushort)(destAddrV + dstOff + 88 + decomp.Size);
                ushort effectBuffer = (ushort)(effectDataSize > 0 ? 0x200 : 0x100);
                // The forward patch also receives the merged program's load address, the one value
                // the backward patch does not take.
                fwdPatched = Decompressor.GetPatchedForEffect(prg.LoadAddress, sysAddr, effectAddr, (byte)effectRoutine.Length, effectBuffer, forwardDest, decomp);
            }
            else
                fwdPatched = Decompressor.GetPatched(prg.LoadAddress, sysAddr, forwardDest, decomp);
            result = SfxBuilder.Build(prg, fwdPatched, opts, effectRoutine, effectDataSize);
        }
        // The output name comes from the first input only, e.g. intro.prg plus music.prg gives
        // intro.sfx.prg beside intro.prg.
        var inputFile = new FileInfo(parsed[0].Path);
        var outPath  = ResolveOutputPath(output, inputFile, ".sfx.prg");
        result.Save(outPath);
        // The input size is the merged payload, fill gaps included; the output size is the whole
        // file image from ToBytes.
        PrintSummary(string.Join("+", parsed.Select(p => Path.GetFileName(p.Path))), outPath, prg.Payload.Length, result.ToBytes().Length);

        // The emulator is launched after every successful build, so in watch mode each rebuild
        // starts a new instance.
        if (runEmu is not null)
            LaunchEmulator(runEmu, outPath);
    }
});
root.AddCommand(sfx);

// ── chain subcommand ─────────────────────────────────────────────────────────
var chain = new Command("chain", "Multi-stage self-extracting PRG: decompresses stages in sequence");

// Entries use the same name@addr form as sfx and go through ParseInputSpec.
var chainInputs = new Argument<string[]>("stage.prg[@addr]...", "Two or more PRGs, decompressed in order. Last stage's entry point is used as sys.");
// Accepts between 2 and 100 stage files; System.CommandLine rejects other counts before the
// handler runs.
chainInputs.Arity = new ArgumentArity(2, 100);

chain.AddArgument(chainInputs);
chain.AddOption(effortOpt);
chain.AddOption(algorithmOpt);
chain.AddOption(outputOpt);
chain.AddOption(sysOpt);
chain.AddOption(blankScreenOpt);
chain.AddOption(bankOpt);
chain.AddOption(verboseOpt);

// Chain uses only effort, algorithm, output, sys, blank-screen, bank and verbose; classic, effect,
// init, dest, fill and backward have no effect on it.
chain.SetHandler(ctx =>
{
    var inputs      = ctx.ParseResult.GetValueForArgument(chainInputs);
    var effort      = Math.Clamp(ctx.ParseResult.GetValueForOption(effortOpt), 1, 9);
    var output      = ctx.ParseResult.GetValueForOption(outputOpt);
    var sysStr      = ctx.ParseResult.GetValueForOption(sysOpt);
    var algoName    = ctx.ParseResult.GetValueForOption(algorithmOpt) ?? "zx0";
    var verbose     = ctx.ParseResult.GetValueForOption(verboseOpt);
    var blankScreen = ctx.ParseResult.GetValueForOption(blankScreenOpt);
    var bankStr     = ctx.ParseResult.GetValueForOption(bankOpt);

    // The backward core is discarded because SfxChainBuilder receives only the forward core.
    var (algo, decomp, _) = ResolveAlgorithm(algoName);
    byte exitBank = bankStr is not null ? (byte)ParseAddress(bankStr, 0x37) : (byte)0x37;

    var inputSpecs = inputs.Select(p => ParseInputSpec(p)).ToArray();
    var prgs       = inputSpecs.Select(s => LoadPrg(s.Path, s.AddrOverride)).ToArray();

    // Build stages: the last stage uses --sys when given; every other entry
    // is sniffed from its BASIC SYS line or falls back to its load address.
    var stages = new List<SfxChainBuilder.Stage>();
    // Example with three stages and --sys $1000: stages 0 and 1 get their sniffed SYS address or
    // their load address, and stage 2 gets $1000.
    for (int i = 0; i < prgs.Length; i++)
    {
        ushort entry;
        if (i == prgs.Length - 1 && sysStr is not null) entry = ParseAddress(sysStr, prgs[i].LoadAddress);
        else { var sniff = SniffBasicSysAddress(prgs[i]); entry = sniff ?? prgs[i].LoadAddress; }
        stages.Add(new SfxChainBuilder.Stage(prgs[i], entry));
    }

    // Classic stays at its default here because the chain command never adds that option.
    var chainOpts = new BuildOptions
    {
        Effort       = effort,
        Algorithm    = algo,
        Verbose      = verbose ? Console.Out : null,
        BlankScreen  = blankScreen,
        ExitBank     = exitBank,
    };

    // Each stage keeps its own load address and entry; the builder receives them in input order.
    var result = SfxChainBuilder.Build(stages, chainOpts, decomp);

    // Save output
    var inputFile = new FileInfo(inputSpecs[0].Path);
    var outPath  = ResolveOutputPath(output, inputFile, ".chain.prg");
    result.Save(outPath);

    // The original total sums the stage payloads; the packed total is the full output file from
    // ToBytes.
    int totalOrig = prgs.Sum(p => p.Payload.Length);
    int totalPacked = result.ToBytes().Length;
    Console.WriteLine($"chain: {prgs.Length} stages → {Path.GetFileName(outPath)}  " +
        $"({totalOrig} → {totalPacked} bytes)");
});
root.AddCommand(chain);

// ── mem subcommand ──────────────────────────────────────────────────────────
var mem = new Command("mem",
    "Compressed PRG: packed data only (no decompressor)");

var memInput = new Argument<FileInfo>("input.prg", "Source PRG to pack");

var packAddrOpt = new Option<string?>("--pack-address",
    "Address where packed data will load in C64 memory  [default: same as source]");
packAddrOpt.AddAlias("-p");

mem.AddArgument(memInput);
mem.AddOption(effortOpt);
mem.AddOption(classicOpt);
mem.AddOption(outputOpt);
mem.AddOption(packAddrOpt);
mem.AddOption(verboseOpt);
mem.AddOption(algorithmOpt);

// Packs only the payload with MemBuilder at packAddr and writes it with a .mem.prg suffix next to
// the input.
mem.SetHandler(ctx =>
{
    var input      = ctx.ParseResult.GetValueForArgument(memInput);
    var effort     = Math.Clamp(ctx.ParseResult.GetValueForOption(effortOpt), 1, 9);
    var classic    = ctx.ParseResult.GetValueForOption(classicOpt);
    var output     = ctx.ParseResult.GetValueForOption(outputOpt);
    var packAddrStr = ctx.ParseResult.GetValueForOption(packAddrOpt);
    var verbose    = ctx.ParseResult.GetValueForOption(verboseOpt);

    // Only the compressor matters here; both cores from ResolveAlgorithm are unused.
    var algo  = ResolveAlgorithm(ctx.ParseResult.GetValueForOption(algorithmOpt) ?? "zx0").Algo;
    var opts  = new BuildOptions { Effort = effort, Classic = classic,
        Verbose = verbose ? Console.Out : null, Algorithm = algo };

    var inputPrg  = PrgFile.Load(input.FullName);
    // Without --pack-address the packed data is placed at the source program's own load address.
    var packAddr  = ParseAddress(packAddrStr, inputPrg.LoadAddress);
    var result    = MemBuilder.Build(inputPrg.Payload, packAddr, opts);

    var outPath   = ResolveOutputPath(output, input, ".mem.prg");
    result.Save(outPath);
    PrintSummary(input.Name, outPath, inputPrg.Payload.Length, result.ToBytes().Length);
});
root.AddCommand(mem);

// ── level subcommand ────────────────────────────────────────────────────────
var level = new Command("level", "Multi-file indexed archive");

var levelInputs = new Argument<FileInfo[]>("input.prg...", "One or more source PRGs");
levelInputs.Arity = ArgumentArity.OneOrMore;

var levelAddrOpt = new Option<string?>("--archive-address",
    "Load address for the archive blob  [default: $0801]");

level.AddArgument(levelInputs);
level.AddOption(effortOpt);
level.AddOption(classicOpt);
level.AddOption(outputOpt);
level.AddOption(levelAddrOpt);
level.AddOption(verboseOpt);
level.AddOption(algorithmOpt);

// Loads every input, packs them into one archive with LevelBuilder, and saves it at
// --archive-address or $0801.
level.SetHandler(ctx =>
{
    var inputs    = ctx.ParseResult.GetValueForArgument(levelInputs);
    var effort    = Math.Clamp(ctx.ParseResult.GetValueForOption(effortOpt), 1, 9);
    var classic   = ctx.ParseResult.GetValueForOption(classicOpt);
    var output    = ctx.ParseResult.GetValueForOption(outputOpt);
    var archAddrS = ctx.ParseResult.GetValueForOption(levelAddrOpt);
    var verbose   = ctx.ParseResult.GetValueForOption(verboseOpt);

    var algo     = ResolveAlgorithm(ctx.ParseResult.GetValueForOption(algorithmOpt) ?? "zx0").Algo;
    var opts     = new BuildOptions { Effort = effort, Classic = classic,
        Verbose = verbose ? Console.Out : null, Algorithm = algo };
    var prgs      = inputs.Select(f => PrgFile.Load(f.FullName)).ToList();
    // LevelBuilder returns the archive bytes and an entry table; only the entry count is printed.
    var (archive, entries) = LevelBuilder.Build(prgs, opts);

    var outPath = ResolveOutputPath(output, inputs[0], ".lvl.prg");
    // The archive address is parsed here; ParseAddress throws on an unparsable value, after the
    // archive has already been built.
    new PrgFile(ParseAddress(archAddrS, 0x0801), archive).Save(outPath);

    // Re-output for summary
    Console.WriteLine($"level: {inputs.Length} file(s) → {Path.GetFileName(ResolveOutputPath(output, inputs[0], ".lvl.prg"))}  " +
        $"({prgs.Sum(p => p.Payload.Length)} → {archive.Length} bytes, {entries.Length} entries)");
});
root.AddCommand(level);

// ── info subcommand ────────────────────────────────────────────────
var info = new Command("info", "Show information about a PRG file (raw or compressed)");

var infoInput = new Argument<FileInfo>("input.prg", "PRG file to inspect");
info.AddArgument(infoInput);

// The typed overload binds infoInput to inp, so this handler receives the file directly rather
// than the context.
info.SetHandler((FileInfo inp) =>
{
    var prg     = PrgFile.Load(inp.FullName);
    // The file size differs from the payload size by the load-address bytes that the PRG format
    // puts in front of the data.
    var rawBytes = File.ReadAllBytes(inp.FullName);
    Console.WriteLine($"file       {inp.Name}  ({rawBytes.Length} bytes)");
    Console.WriteLine($"load addr  ${prg.LoadAddress:X4}");
    // The last occupied address, e.g. load $0801 with a 100-byte payload ends at $0864.
    Console.WriteLine($"end addr   ${prg.LoadAddress + prg.Payload.Length - 1:X4}");
    Console.WriteLine($"payload    {prg.Payload.Length} bytes");

    // Try to detect if payload is SFX (BASIC stub + forward/backward decompressor)
    if (prg.LoadAddress == BasicStub.LoadAddress && prg.Payload.Length >= BasicStub.StubLength)
    {
        // BASIC stub takes 12 bytes: 2-link + 2-linenum + 1-0x9E + 5-"2061" + 2-link
        var stub = BasicStub.Bytes;
        // Compares the payload byte by byte with the stub this tool writes; the loop stops at the
        // first mismatch.
        bool stubMatch = true;
        for (int i = 0; i < stub.Length && stubMatch; i++) stubMatch = prg.Payload[i] == stub[i];
        // A program at the stub address whose bytes differ is reported as a plain PRG, and the
        // stubless check below is never reached for it.
        if (stubMatch)
        {
            Console.WriteLine("type       SFX (BASIC stub: SYS 2061)");
            PrintSfxStream(prg.Payload, BasicStub.StubLength);
            return;
        }
        else
        {
            Console.WriteLine($"type       PRG");
            return;
        }
    }

    // Check for no-stub SFX (starts directly with decompressor init code)
    // LDX #$FF; TXS; SEI = A2 FF 9A 78
    bool stubless = false;
    // Only the four bytes the comment names are checked; the length guard keeps shorter payloads
    // from being indexed.
    if (prg.Payload.Length >= 4 && prg.Payload[0] == 0xA2 && prg.Payload[1] == 0xFF && prg.Payload[2] == 0x9A && prg.Payload[3] == 0x78)
    {
        Console.WriteLine($"type       SFX (no BASIC stub, invoke via SYS {prg.LoadAddress})");
        stubless = true;
        PrintSfxStream(prg.Payload, 0);
    }

    // A payload failing both checks is reported as a plain PRG with no stream details.
    if (!stubless)
    {
        Console.WriteLine($"type       PRG");
    }
}, infoInput);
root.AddCommand(info);

// ── asm subcommand: emit standalone decompressor as 6asm ─────────────────────
var asm = new Command("asm", "Output standalone decompressor as 6asm source");

var asmOut = new Option<FileInfo?>("--output", "Output .asm file  [default: stdout]");
asmOut.AddAlias("-o");

var asmOrg  = new Option<string?>("--org", () => "0x0100", "Origin address for decompressor");
var asmZp   = new Option<string?>("--zp",  "Zero-page base address  [default: $F8]");
var asmBank = new Option<string?>("--bank", "Exit banking value  [default: $37]");
var asmMode = new Option<string?>("--exit", () => "rts", "Exit mode: rts (subroutine) or jmp (jump to --sys)");
var asmSys  = new Option<string?>("--sys", "JMP target when --exit=jmp");

asm.AddOption(asmOut);
asm.AddOption(asmOrg);
asm.AddOption(asmZp);
asm.AddOption(asmBank);
asm.AddOption(asmMode);
asm.AddOption(asmSys);
asm.AddOption(algorithmOpt);

// Writes only the decompressor, with no packed data, either to stdout or to the --output file.
asm.SetHandler(ctx =>
{
    var output   = ctx.ParseResult.GetValueForOption(asmOut);
    // The zero-page base defaults to $F8 and is cast to a byte.
    var zp       = (byte)ParseAddress(ctx.ParseResult.GetValueForOption(asmZp), 0xF8);
    var algo     = ResolveAlgorithm(ctx.ParseResult.GetValueForOption(algorithmOpt) ?? "zx0").Algo;

    // Only a file writer is disposed in the finally; Console.Out is left open.
    var writer  = output is not null ? new StreamWriter(output.FullName) : Console.Out;
    // zx0 has the full routine with origin, exit bank and exit mode; the others write their own.
    try   { if (algo.Name == "zx0") AsmWriter.WriteDecompressor(writer, ParseAddress(ctx.ParseResult.GetValueForOption(asmOrg), 0x0100), zp,
                (byte)ParseAddress(ctx.ParseResult.GetValueForOption(asmBank), 0x37), ctx.ParseResult.GetValueForOption(asmMode) ?? "rts",
                ParseAddress(ctx.ParseResult.GetValueForOption(asmSys), 0)); else algo.WriteDecompressorSource(writer, zp); }
    finally { if (output is not null) writer.Dispose(); }

    // A status line is printed only for file output, so stdout output contains the source alone.
    if (output is not null)
        Console.WriteLine($"asm: {algo.Name} decompressor written to {output.Name}");
});
root.AddCommand(asm);

// ── source subcommand: emit complete 6asm source with decompressor + data ────
var source = new Command("source", "Output complete 6asm source: decompressor + compressed data");

var sourceInput = new Argument<FileInfo>("input.prg", "Source PRG to compress");

var sourceOut = new Option<FileInfo?>("--output", "Output .asm file  [default: stdout]");
sourceOut.AddAlias("-o");

source.AddArgument(sourceInput);
source.AddOption(sourceOut);
source.AddOption(effortOpt);
source.AddOption(sysOpt);
source.AddOption(blankScreenOpt);
source.AddOption(bankOpt);
source.AddOption(algorithmOpt);

// Writes a complete 6asm source, decompressor and packed data together, for a single input.
source.SetHandler(ctx =>
{
    var input   = ctx.ParseResult.GetValueForArgument(sourceInput);
    var output  = ctx.ParseResult.GetValueForOption(sourceOut);
    var effort  = Math.Clamp(ctx.ParseResult.GetValueForOption(effortOpt), 1, 9);
    var sysStr  = ctx.ParseResult.GetValueForOption(sysOpt);
    var blankScreen = ctx.ParseResult.GetValueForOption(blankScreenOpt);
    var bankStr = ctx.ParseResult.GetValueForOption(bankOpt);

    // Unlike sfx, no @ suffix is parsed; the file name is used as given.
    var prg      = PrgFile.Load(input.FullName);
    byte exitBank = bankStr is not null ? (byte)ParseAddress(bankStr, 0x37) : (byte)0x37;
    ushort sys    = sysStr is not null ? ParseAddress(sysStr, prg.LoadAddress) : (SniffBasicSysAddress(prg) ?? prg.LoadAddress);
    var algo      = ResolveAlgorithm(ctx.ParseResult.GetValueForOption(algorithmOpt) ?? "zx0").Algo;
    // sys is passed to WriteFullSource on its own; it comes from --sys, else the BASIC SYS number,
    // else the load address.
    var opts      = new BuildOptions { Effort = effort, BlankScreen = blankScreen, ExitBank = exitBank, Algorithm = algo };

    var writer = output is not null ? new StreamWriter(output.FullName) : Console.Out;
    try   { AsmWriter.WriteFullSource(writer, prg, opts, sys); }
    finally { if (output is not null) writer.Dispose(); }

    // As with asm, a status line is printed only when the source goes to a file.
    if (output is not null)
        Console.WriteLine($"source: {input.Name} → {output.Name}");
});
root.AddCommand(source);

// ── bench subcommand: compare compression across algorithms ──────────────────
var bench = new Command("bench", "Compare compression ratios and decompression speed across algorithms");

var benchInput = new Argument<FileInfo>("input.prg", "PRG file to benchmark");
var benchSpeed = new Option<bool>("--speed",
    "Also measure 6502 decompression cycles (slower — runs each algorithm in the emulator)");

bench.AddArgument(benchInput);
bench.AddOption(effortOpt);
bench.AddOption(benchSpeed);

// The typed overload binds the argument, effort and speed options to these three parameters in
// that order.
bench.SetHandler((inp, effort, measureSpeed) =>
{
    // Effort is clamped here as well, since this overload bypasses the other handlers' clamps.
    effort = Math.Clamp(effort, 1, 9);

    var prg = PrgFile.Load(inp.FullName);
    Console.WriteLine($"bench: {inp.Name}  ({prg.Payload.Length} bytes, load ${prg.LoadAddress:X4})");
    Console.WriteLine();

    // The two header layouts match the two row formats below; speed mode adds the cycles and
    // cycles-per-byte columns.
    if (measureSpeed)
    {
        Console.WriteLine($"  {"algorithm",-12} {"compressed",10} {"ratio",8} {"surplus",8} {"core",5} {"cycles",11} {"cyc/byte",10}");
        Console.WriteLine($"  {new string('-',12)} {new string('-',10)} {new string('-',8)} {new string('-',8)} {new string('-',5)} {new string('-',11)} {new string('-',10)}");
    }
    else
    {
        Console.WriteLine($"  {"algorithm",-12} {"compressed",10} {"ratio",8} {"surplus",8} {"core",5}");
        Console.WriteLine($"  {new string('-',12)} {new string('-',10)} {new string('-',8)} {new string('-',8)} {new string('-',5)}");
    }

    // Each algorithm is paired with its forward core; the core's size fills the core column and
    // SpeedBench runs it.
    foreach (var (algo, decomp) in new (IPackAlgorithm, DecompressorCore)[]
    {
        (Zx0Algorithm.Instance,    Zx0Cores.Forward),
        (Lzsa2Algorithm.Instance,  Lzsa2Cores.Forward),
        (Bb2Algorithm.Instance,    Bb2Cores.Forward),
        (RleAlgorithm.Instance,    RleCores.Forward),
    })
    {
        try
        {
            // Every algorithm compresses the same payload at the same effort, so the rows compare
            // directly.
            var compressed = algo.Compress(prg.Payload, effort, true, null);
            // Surplus comes from the algorithm's own analysis of the compressed stream.
            int surplus    = algo.ComputeMaxSurplus(compressed);
            // The ratio is compressed size over original, e.g. 4,000 of 10,000 bytes prints 40.0%.
            var ratio      = 100.0 * compressed.Length / prg.Payload.Length;

            if (measureSpeed)
            {
                // Run actual 6502 decompression & measure
                try
                {
                    // Cycles are measured in the 6502 emulator; e.g. 500,000 cycles for 10,000
                    // bytes gives 50.0 cycles per byte.
                    long cycles = SpeedBench.Measure(algo, decomp, prg.Payload);
                    double cpb  = (double)cycles / prg.Payload.Length;
                    Console.WriteLine($"  {algo.Name,-12} {compressed.Length,10} {ratio,7:F1}% {surplus,8} {decomp.Size,5} {cycles,11:N0} {cpb,9:F1}");
                }
                catch (Exception)
                {
                    // An emulator failure still prints the size columns, marking only the speed
                    // columns.
                    Console.WriteLine($"  {algo.Name,-12} {compressed.Length,10} {ratio,7:F1}% {surplus,8} {decomp.Size,5} {"(emu err)",11} {"-",10}");
                }
            }
            else
            {
                Console.WriteLine($"  {algo.Name,-12} {compressed.Length,10} {ratio,7:F1}% {surplus,8} {decomp.Size,5}");
            }
        }
        catch (Exception ex)
        {
            // A compression failure prints the message in place of the numbers, and the loop
            // continues with the next algorithm.
            Console.WriteLine($"  {algo.Name,-12} {"error",-10} {ex.Message}");
        }
    }

    // External compressors get rows only when they are installed and succeed; otherwise they print
    // nothing.
    TryTool("exomizer", inp.FullName, prg.Payload.Length);
    TryTool("pucrunch", inp.FullName, prg.Payload.Length);
}, benchInput, effortOpt, benchSpeed);

root.AddCommand(bench);

// ── unpack subcommand: decompress an archive back to the original PRG ──────
var unpack = new Command("unpack", "Decompress a packed PRG back to the original");

var unpackInput = new Argument<FileInfo>("input.prg", "Packed PRG file to decompress");
var unpackAlgo  = new Option<string?>(["--algorithm", "-a"],
    "Algorithm (auto-detected for SFX, required for raw mem files)");
var unpackOut   = new Option<FileInfo?>("--output", "Output path  [default: stem.unpacked.prg]");
unpackOut.AddAlias("-o");
var unpackAddr  = new Option<string?>("--load-address",
    "Load address for the output PRG  [default: from SFX or same as input]");

unpack.AddArgument(unpackInput);
unpack.AddOption(unpackAlgo);
unpack.AddOption(unpackOut);
unpack.AddOption(unpackAddr);
unpack.AddOption(classicOpt);

// Detection runs in a fixed order: a stub-led SFX, then a stubless SFX, then a raw stream decoded
// with --algorithm or zx0.
unpack.SetHandler(ctx =>
{
    var input     = ctx.ParseResult.GetValueForArgument(unpackInput);
    var algoStr   = ctx.ParseResult.GetValueForOption(unpackAlgo);
    var output    = ctx.ParseResult.GetValueForOption(unpackOut);
    var loadStr   = ctx.ParseResult.GetValueForOption(unpackAddr);
    var classic   = ctx.ParseResult.GetValueForOption(classicOpt);

    var packed    = PrgFile.Load(input.FullName);

    // ── Detect format ──────────────────────────────────────────────
    byte[]? decompressed = null;
    // These defaults remain if detection finds nothing, so raw files keep their own load address.
    ushort loadAddr      = packed.LoadAddress;
    string detectedAlgo  = "unknown";
    bool isSfx           = false;

    if (packed.LoadAddress == BasicStub.LoadAddress && packed.Payload.Length >= BasicStub.StubLength)
    {
        // The same stub comparison as in the info command.
        var stub = BasicStub.Bytes;
        bool match = true;
        for (int i = 0; i < stub.Length && match; i++) match = packed.Payload[i] == stub[i];
        if (match)
        {
            // isSfx is set on a stub match even if no algorithm is found; decompressed then stays
            // null and the check at the end throws.
            isSfx = true;
            // off is -1 for an unknown algorithm, and the range test below skips decoding in that
            // case.
            var (algo, off) = DetectAlgoFromPrgData(packed.Payload, BasicStub.StubLength);
            detectedAlgo = algo;
            if (off >= 0 && off < packed.Payload.Length)
            {
                // classic: true is fixed for SFX streams, so --classic affects only the raw-file
                // path.
                decompressed = AlgoDecompress(packed.Payload[off..], algo, classic: true);
                // Sniff load address from SFX decompressor init code
                foreach (int prefix in new[] { 53, 75, 88 })
                {
                    // Prefix 53 reads bytes 55 and 59, and every other prefix reads 77 and 81, as
                    // low and high byte; e.g. $01 at the low byte and $08 at the high byte gives
                    // $0801.
                    int lowOff = prefix == 53 ? 55 : 77, highOff = prefix == 53 ? 59 : 81;
                    // Short payloads skip a candidate instead of indexing past the end.
                    if (highOff < packed.Payload.Length)
                    {
                        ushort sniffed = (ushort)(packed.Payload[lowOff] | (packed.Payload[highOff] << 8));
                        // The first value in $0200..$FFEF wins; an out-of-range value leaves the
                        // next candidate to try.
                        if (sniffed >= 0x0200 && sniffed < 0xFFF0) { loadAddr = sniffed; break; }
                    }
                }
                // The backward init holds the last output byte + 1 at its operands 28/32.
                if (algo == "zx0-backward") loadAddr = (ushort)((packed.Payload[40] | packed.Payload[44] << 8) - decompressed.Length);
            }
        }
    }

    // Check inline raw format (asm source-output SFX: starts with LDX #$FF, TXS, SEI)
    if (!isSfx && packed.Payload.Length >= 4
        && packed.Payload[0] == 0xA2 && packed.Payload[1] == 0xFF
        && packed.Payload[2] == 0x9A && packed.Payload[3] == 0x78)
    {
        // Same steps as the stub case, but detection starts at offset 0 because no stub precedes
        // the code.
        isSfx = true;
        // Find algo in the payload: look for raw decompressor signatures at the decompressor section
        var (algo, off) = DetectAlgoFromPrgData(packed.Payload, 0);
        // The detected name is reported in the summary even when decoding is skipped.
        detectedAlgo = algo;
        // As above, a failed detection leaves decompressed null and ends in the exception below.
        if (off >= 0 && off < packed.Payload.Length)
        {
            // The stubless path also fixes classic to true.
            decompressed = AlgoDecompress(packed.Payload[off..], algo, classic: true);
            // Sniff load address from the decompressor init code
            foreach (int prefix in new[] { 53, 75 })
            {
                // Without the stub these init bytes sit 12 bytes earlier, so 43/47 and 65/69
                // replace 55/59 and 77/81.
                int lowOff = prefix == 53 ? 43 : 65, highOff = prefix == 53 ? 47 : 69;
                if (highOff < packed.Payload.Length)
                {
                    ushort sniffed = (ushort)(packed.Payload[lowOff] | (packed.Payload[highOff] << 8));
                    if (sniffed >= 0x0200 && sniffed < 0xFFF0) { loadAddr = sniffed; break; }
                }
            }
            // The load address is the end pointer minus the output length, e.g. an end pointer of
            // $C000 and 4,096 decoded bytes give $B000.
            if (algo == "zx0-backward") loadAddr = (ushort)((packed.Payload[28] | packed.Payload[32] << 8) - decompressed.Length);
        }
    }

    // Any file that is neither SFX layout is treated as bare packed data such as mem output.
    if (!isSfx)
    {
        // Assume raw mem-style packed data — need --algorithm
        string algo = algoStr ?? "zx0";
        detectedAlgo = algo;
        decompressed = AlgoDecompress(packed.Payload, algo, classic);
        // A raw stream keeps the packed file's load address unless --load-address overrides it.
        loadAddr     = packed.LoadAddress;
    }

    // Both a failed detection and an empty result stop here before any file is written.
    if (decompressed is null || decompressed.Length == 0)
        throw new InvalidOperationException("Could not decompress the input file.");

    // An explicit --load-address overrides every sniffed or default value.
    if (loadStr is not null) loadAddr = ParseAddress(loadStr, loadAddr);

    // The default name is stem.unpacked.prg in the input's directory.
    var outPath   = output?.FullName ?? Path.Combine(
        input.DirectoryName ?? ".",
        Path.GetFileNameWithoutExtension(input.Name) + ".unpacked.prg");

    // The decoded bytes are written as a new PRG at the chosen load address.
    new PrgFile(loadAddr, decompressed).Save(outPath);

    Console.WriteLine($"unpack: {input.Name} ({detectedAlgo}) → {Path.GetFileName(outPath)}  " +
        $"({packed.Payload.Length} → {decompressed.Length} bytes, load ${loadAddr:X4})");
});

root.AddCommand(unpack);

// ---- invocation ----------------------------------------------------------

var parser = new CommandLineBuilder(root)
    .UseDefaults()
    .UseExceptionHandler((ex, ctx) =>
    {
        // A missing file prints its file name when the exception carries one, otherwise its
        // message.
        var message = ex switch
        {
            FileNotFoundException fnf => $"error: file not found: {fnf.FileName ?? fnf.Message}",
            _                         => $"error: {ex.Message}",
        };
        Console.Error.WriteLine(message);
        // Setting ExitCode makes parser.Invoke return 1 for any handler exception.
        ctx.ExitCode = 1;
    })
    .Build();

// Parsing, help and dispatch to the handler happen here; the return value is the process exit
// code.
return parser.Invoke(args);

// ---- helpers -------------------------------------------------------------

static (IPackAlgorithm Algo, DecompressorCore Forward, DecompressorCore Backward) ResolveAlgorithm(string? name)
{
    // The lowercased name selects the row; a null name falls to the default arm and throws like an
    // unknown one. Only zx0 supplies a distinct backward core.
    return (name?.ToLowerInvariant()) switch
    {
        "zx0"    => (Zx0Algorithm.Instance,    Zx0Cores.Forward,    Zx0Cores.Backward),
        "rle"    => (RleAlgorithm.Instance,    RleCores.Forward,    RleCores.Forward),
        "lzsa2"  => (Lzsa2Algorithm.Instance,  Lzsa2Cores.Forward,  Lzsa2Cores.Forward),
        "bb2"    => (Bb2Algorithm.Instance,    Bb2Cores.Forward,    Bb2Cores.Forward),
        _        => throw new ArgumentException($"Unknown algorithm: {name}. Available: zx0, rle, lzsa2, bb2"),
    };
}

static string ResolveOutputPath(FileInfo? opt, FileInfo input, string suffix)
{
    // An explicit --output path always wins, whatever suffix the command would add.
    if (opt is not null) return opt.FullName;
    // Only the last extension is dropped, e.g. game.prg with .sfx.prg gives game.sfx.prg in the
    // same directory.
    var stem = Path.GetFileNameWithoutExtension(input.Name);
    return Path.Combine(input.DirectoryName ?? ".", stem + suffix);
}

static void PrintSummary(string inputName, string outPath, int inBytes, int outBytes)
{
    // An empty input prints 0.0% rather than dividing by zero.
    var ratio = inBytes > 0 ? 100.0 * outBytes / inBytes : 0;
    Console.WriteLine($"{inputName} → {Path.GetFileName(outPath)}  " +
        $"({inBytes} → {outBytes} bytes, {ratio:F1}%)");
}

/// <summary>
/// Parse "file.prg@0x8000" → ("file.prg", 0x8000).  "file.prg" → ("file.prg", null).
/// </summary>
static (string Path, ushort? AddrOverride) ParseInputSpec(string spec)
{
    // The last @ is used, so a path containing @ keeps the earlier ones in the path part.
    int at = spec.LastIndexOf('@');
    if (at > 0)                                    // @ at position 0 means "no path"
    {
        string path = spec[..at];
        string addrStr = spec[(at + 1)..];
        // The suffix is split off only when the part before it exists as a file; e.g.
        // demo.prg@$2000 gives ("demo.prg", $2000) if demo.prg exists, otherwise the whole string
        // stays the path.
        if (File.Exists(path))
            return (path, ParseAddress(addrStr, 0));
    }
    // Without a usable suffix the spec itself is the path, and a missing file then fails in
    // PrgFile.Load.
    return (spec, null);
}

/// <summary>Load a PRG, optionally overriding its load address.</summary>
static PrgFile LoadPrg(string path, ushort? addrOverride)
{
    // The file is always read from disk, so each watch rebuild sees current contents.
    var prg = PrgFile.Load(path);
    // The override keeps the payload and replaces only the load address.
    return addrOverride.HasValue ? new PrgFile(addrOverride.Value, prg.Payload) : prg;
}

/// <summary>Detect the decompressor algorithm and the start of its packed stream.</summary>
static (string Algo, int AlgoOffset) DetectAlgoFromPrgData(byte[] payload, int stubLen)
{
    // The same prefixes as the SFX layouts are tried, plus 66 for the backward core, each also with the
    // 42 bytes --blank-screen inserts before the init's closing jmp; the first four-byte signature
    // match decides the algorithm.
    foreach (int blank in new[] { 0, 42 })
    foreach (int prefix in new[] { 75, 53, 88, 66 })
    {
        // The offset combines stub, init prefix and blank-screen bytes, e.g. stubLen 12, prefix 75
        // and blank 42 give 129.
        int off = stubLen + prefix + blank;
        // This guard also keeps the operand reads for pad inside the payload, since each prefix
        // lies past the bytes it reads.
        if (off + 4 > payload.Length) continue;
        // The effect layout (88) has the effect routine (length: operand 73) between core and data; the
        // in-place layout (53) reads its data behind a safety gap, where the init's read pointer
        // (operands 20/24) points; operand 11 is the core's address - 1.
        int pad = prefix == 88 ? payload[stubLen + 73] : prefix != 53 ? 0
            : (payload[stubLen + 20] | payload[stubLen + 24] << 8) - (payload[stubLen + 11] | payload[stubLen + 12] << 8) - 1 - Zx0Cores.Forward.Size;
        // Only this branch scans for a stream; the other algorithms return a fixed offset past
        // their core.
        if (payload[off] == 0xA0 && payload[off + 1] == 0xFF && payload[off + 2] == 0x84 && payload[off + 3] == 0xFE)
        {
            // Example for prefix 53: read pointer $0A00, operand $08FF and a 200-byte core give
            // pad 2560 - 2303 - 1 - 200 = 56.
            int searchStart = off + Zx0Cores.Forward.Size + pad;
            // Scans at most 8,192 start positions, clipped to the payload end.
            for (int i = searchStart; i < Math.Min(searchStart + 8192, payload.Length); i++)
            {
                try
                {
                    var stats = ZX0StreamAnalyzer.Analyze(payload[i..], false);
                    // The first position whose analysis reports 101 to 65,535 decoded bytes is
                    // taken as the stream start.
                    if (stats.DecompressedSize > 100 && stats.DecompressedSize < 65536)
                        return ("zx0", i);
                }
                catch { /* not a valid ZX0 stream */ }
            }
            // When no position passes, the offset just past the core and pad is returned.
            return ("zx0", searchStart);
        }
        else if (payload[off] == 0xA0 && payload[off + 1] == 0x00 && payload[off + 2] == 0x84 && payload[off + 3] == 0xFC)
        {
            // Returns the offset just past the LZSA2 core plus any pad.
            return ("lzsa2", off + Lzsa2Cores.Forward.Size + pad);
        }
        else if (payload[off] == 0xA2 && payload[off + 1] == 0x00 && payload[off + 2] == 0xA9 && payload[off + 3] == 0x80)
        {
            // Returns the offset just past the BB2 core plus any pad.
            return ("bb2", off + Bb2Cores.Forward.Size + pad);
        }
        else if (payload[off] == 0xA0 && payload[off + 1] == 0x00 && payload[off + 2] == 0xB1 && payload[off + 3] == 0xF8)
        {
            // Returns the offset just past the RLE core plus any pad.
            return ("rle", off + RleCores.Forward.Size + pad);
        }
        // The backward core reads a reversed stream that fills the file behind the core and the
        // effect routine (length: operand 36 of the 66-byte init).
        else if (payload.AsSpan(off, 4).SequenceEqual(Zx0Cores.Backward.Code.AsSpan(0, 4)))
            return ("zx0-backward", off + Zx0Cores.Backward.Size + (prefix == 66 ? payload[stubLen + 36] : 0));
    }
    // Reached only after every blank and prefix pair has failed all signatures.
    return ("unknown", -1);
}

/// <summary>Prints an SFX's algorithm and, for zx0 and rle, where its stream sits and what it holds.</summary>
static void PrintSfxStream(byte[] payload, int stubLen)
{
    // Shares detection with unpack, so info and unpack agree on the algorithm and the offset.
    var (algo, off) = DetectAlgoFromPrgData(payload, stubLen);
    Console.WriteLine($"algorithm  {algo.ToUpperInvariant()}");
    // Matches both zx0 and zx0-backward; an unknown algorithm prints only its name.
    if (algo.StartsWith("zx0"))
    {
        // The backward stream is a classic one stored reversed.
        var stream = algo == "zx0" ? payload[off..] : payload[off..].Reverse().ToArray();
        Console.WriteLine($"  payload at +{off} ({stream.Length} bytes compressed):");
        ZX0StreamAnalyzer.Analyze(stream, false).Print(Console.Out);
    }
    else if (algo == "rle")
        Console.WriteLine($"  payload at +{off} ({payload.Length - off} bytes compressed → {RleDecompressor.Decompress(payload[off..]).Length} bytes)");
}

/// <summary>Decompress a compressed stream with the specified algorithm.</summary>
static byte[] AlgoDecompress(byte[] stream, string algo, bool classic = true)
{
    // zx0-backward reverses the stream, decodes it with false, and reverses the output, so both
    // directions share one decoder; an unknown name throws.
    return algo.ToLowerInvariant() switch
    {
        "zx0"   => ZX0Decompressor.Decompress(stream, !classic),
        "rle"   => RleDecompressor.Decompress(stream),
        "lzsa2" => Lzsa2Decompressor.Decompress(stream),
        "bb2"   => Bb2Decompressor.Decompress(stream),
        "zx0-backward" => ZX0Decompressor.Decompress(stream.Reverse().ToArray(), false).Reverse().ToArray(),
        _       => throw new InvalidOperationException($"Cannot decompress: unknown algorithm '{algo}'"),
    };
}

// Adds a comparison row for an external compressor and swallows every failure, so a missing or
// failing tool never stops the benchmark.
static void TryTool(string tool, string inputPath, int originalSize)
{
    try
    {
        // Check if tool exists
        var proc = System.Diagnostics.Process.Start(
            new System.Diagnostics.ProcessStartInfo { FileName = "which", Arguments = tool,
                RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true });
        // The presence check waits up to 2 seconds; a non-zero exit means the tool is not on the
        // path.
        proc?.WaitForExit(2000);
        // A process that failed to start is treated as an absent tool.
        if (proc is null || proc.ExitCode != 0) return;

        // GetTempFileName creates the file, so the tool writes over an existing empty file.
        var tmpOut = Path.GetTempFileName();
        try
        {
            System.Diagnostics.ProcessStartInfo psi;
            // Each known tool gets its own argument list; any other name returns without running.
            if (tool == "exomizer")
                psi = new System.Diagnostics.ProcessStartInfo { FileName = tool,
                    ArgumentList = { "raw", "-q", "-o", tmpOut, inputPath } };
            else if (tool == "pucrunch")
                psi = new System.Diagnostics.ProcessStartInfo { FileName = tool,
                    ArgumentList = { "-c0", "-d", "-s", inputPath, tmpOut } };
            else return;

            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError  = true;
            psi.UseShellExecute        = false;
            psi.CreateNoWindow         = true;

            // ArgumentList passes each path as one argument, so spaces in paths need no quoting.
            var toolProc = System.Diagnostics.Process.Start(psi);
            // Waits up to 30 seconds; the size is used only after a zero exit.
            toolProc?.WaitForExit(30000);
            if (toolProc is not null && toolProc.ExitCode == 0 && File.Exists(tmpOut))
            {
                long compSize = new FileInfo(tmpOut).Length;
                double ratio  = 100.0 * compSize / originalSize;
                // Dashes fill the surplus and core columns, which external tools do not report.
                Console.WriteLine($"  {tool,-12} {compSize,10} {ratio,7:F1}%      -     -");
            }
        }
        finally
        {
            // The temp file is removed whether the tool succeeded or not, and a failed delete is
            // ignored.
            try { File.Delete(tmpOut); } catch { }
        }
    }
    catch { }
}

static void LaunchEmulator(string emu, string prgPath)
{
    string[] candidates;
    // auto with VICE_EMU set tries only that value; without it the three names are tried in order.
    if (emu.ToLowerInvariant() == "auto")
    {
        var env = Environment.GetEnvironmentVariable("VICE_EMU");
        candidates = env is not null ? new[] { env } : new[] { "x64sc", "x64", "vice" };
    }
    else
    {
        candidates = new[] { emu };
    }

    foreach (var cand in candidates)
    {
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName = cand,
                UseShellExecute = false,
                CreateNoWindow = false,
                ArgumentList = { "-autostart", prgPath }
            };
            // The first candidate that starts wins; the launched process is not waited on.
            var proc = System.Diagnostics.Process.Start(psi);
            if (proc is not null)
            {
                Console.WriteLine($"launched: {cand} {prgPath}");
                return;
            }
        }
        catch (System.ComponentModel.Win32Exception) { }
    }
    // Reached only when every candidate threw Win32Exception, typically because the program was
    // not found.
    Console.Error.WriteLine($"error: no emulator found (tried: {string.Join(", ", candidates)}). Install x64sc or set $VICE_EMU to your emulator path.");
}

/// Scans the PRG's BASIC stub for a SYS token ($9E) followed by optional
/// spaces and up to five decimal digits, and returns the decoded C64
/// address.  Returns null if no SYS with a valid address is found.
static ushort? SniffBasicSysAddress(PrgFile prg)
{
    // Only programs at the stub address are examined; any other load address returns null.
    if (prg.LoadAddress != BasicStub.LoadAddress) return null;
    var bytes = prg.Payload;
    // Payloads shorter than 10 bytes have no room for a BASIC line with a SYS number.
    if (bytes.Length < 10) return null;
    // Find the $9E token byte
    int sysIdx = -1;
    // Looks for the token only at payload indices 4..15, after the link and line-number bytes.
    for (int i = 4; i < Math.Min(16, bytes.Length); i++)
        if (bytes[i] == 0x9E) { sysIdx = i; break; }
    if (sysIdx < 0) return null;
    // skip any spaces after the 9E byte
    int pos = sysIdx + 1;
    while (pos < bytes.Length && bytes[pos] == 0x20) pos++;
    // read decimal digits until non-digit
    int addr = 0;
    int digits = 0;
    // At most five digits are read, and the loop stops at the first non-digit; e.g. SYS 2061
    // yields 2061, which is $080D.
    for (int i = pos; i < bytes.Length && digits < 5; i++, digits++)
    {
        byte b = bytes[i];
        if (b < '0' || b > '9') break;
        addr = addr * 10 + (b - '0');
    }
    // Rejects a missing number and anything outside $0400..$FFFF, e.g. SYS 99999.
    if (digits == 0 || addr < 0x0400 || addr > 0xFFFF) return null;
    return (ushort)addr;
}

static ushort ParseAddress(string? s, ushort fallback)
{
    // A null string gives the fallback, which is how every optional address option gets its
    // default.
    if (s is null) return fallback;
    s = s.Trim();
    // Example inputs: $C000 and 0xC000 both give 49152, and 2049 gives $0801; values above 65535
    // fail to parse.
    if (s.StartsWith('$') && ushort.TryParse(s[1..],   System.Globalization.NumberStyles.HexNumber, null, out var h1)) return h1;
    if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase) && ushort.TryParse(s[2..], System.Globalization.NumberStyles.HexNumber, null, out var h2)) return h2;
    if (ushort.TryParse(s, out var dec)) return dec;
    // A prefix followed by bad hex also ends here, since the decimal parse of the whole string
    // fails too.
    throw new ArgumentException($"Cannot parse address '{s}' — use $XXXX, 0xXXXX, or decimal");
}

// ── effect / init parsing ─────────────────────────────────────────────────────

static SfxEffect ParseEffect(string? s)
{
    // Null or blank means no effect.
    if (s is null || string.IsNullOrWhiteSpace(s)) return SfxEffect.None;
    var spec = s.Trim();

    // Named effects are matched case-insensitively; an unknown name gives null and falls through
    // to the custom check.
    var effect = spec.ToLowerInvariant() switch
    {
        "none"        => SfxEffect.None,
        "border-cycle" => SfxEffect.BorderCycle,
        "bg-cycle"    => SfxEffect.BackgroundCycle,
        "border-data" => SfxEffect.BorderFromData,
        "d418-data"   => SfxEffect.D418FromData,
        _             => (SfxEffect?)null,
    };
    if (effect is not null) return effect;

    // custom=file[,preserve-a]
    if (spec.StartsWith("custom=", StringComparison.OrdinalIgnoreCase))
    {
        // Only the first comma splits, so custom=fx.bin,preserve-a gives the path fx.bin and the
        // flag preserve-a.
        var parts  = spec["custom=".Length..].Split(',', 2);
        var path   = parts[0].Trim();
        // preserve-a is the only recognised second part; any other text is ignored.
        bool preserveA = parts.Length > 1 && parts[1].Trim().Equals("preserve-a", StringComparison.OrdinalIgnoreCase);
        // Detect .asm extension → assemble; otherwise read raw bytes (strip PRG header if present)
        byte[] effectBinary;
        // A .asm path is assembled with the external 6asm program; every other path is read as raw
        // bytes.
        if (path.EndsWith(".asm", StringComparison.OrdinalIgnoreCase))
        {
            effectBinary = Assemble6502File(path);
        }
        else
        {
            effectBinary = File.ReadAllBytes(path);
            // Leading bytes 00 02 are read as a little-endian load address of $0200 and dropped;
            // other files are used whole.
            if (effectBinary.Length >= 2 && effectBinary[0] == 0x00 && effectBinary[1] == 0x02)
                effectBinary = effectBinary[2..]; // strip PRG header
        }
        // The custom effect is given no data, passed as null.
        return SfxEffect.Custom(effectBinary, null, preserveA);
    }

    // Any text that is neither a named effect nor custom=... is rejected here.
    throw new ArgumentException($"Unknown effect '{spec}'. Valid: none, border-cycle, bg-cycle, border-data, d418-data, custom=<file.bin|file.asm>[,preserve-a]");
}

/// <summary>Assemble a .asm file with 6asm and return the raw binary.</summary>
static byte[] Assemble6502File(string asmPath)
{
    // The temp file receives 6asm's binary output and is deleted in the finally.
    var temp = Path.GetTempFileName();
    try
    {
        // ArgumentList keeps each path as a single argument.
        var proc = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = "6asm",
            UseShellExecute = false,
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            CreateNoWindow = true,
            ArgumentList = { "-f", "bin", "-o", temp, asmPath }
        });
        proc?.WaitForExit(30_000);
        // A process that failed to start gives a null exit code, which is not 0, and also takes
        // this error path.
        if (proc?.ExitCode != 0)
        {
            var err = proc?.StandardError.ReadToEnd() ?? "unknown error";
            throw new InvalidOperationException($"6asm failed (exit {proc?.ExitCode}): {err.Trim()}");
        }
        // strip a leading 2-byte $0200 or $0100 load address
        var data = File.ReadAllBytes(temp);
        // The first two bytes are read as a little-endian address and dropped only when they equal
        // $0200 or $0100.
        if (data.Length >= 2)
        {
            ushort loadAddr = (ushort)(data[0] | (data[1] << 8));
            if (loadAddr == 0x0200 || loadAddr == 0x0100)
                data = data[2..];
        }
        return data;
    }
    finally { try { File.Delete(temp); } catch { } }
}

static SfxInit? ParseInit(string[]? values)
{
    // No values means no init block.
    if (values is null || values.Length == 0) return null;

    var init = new SfxInit();
    // any is set only when something was actually parsed, so values that are all blank still give
    // null.
    bool any = false;

    foreach (var raw in values)
    {
        var v = raw.Trim();
        if (string.IsNullOrEmpty(v)) continue;

        // Raw hex: "0xa9 0x01 0x8d 0x00 0x04" (space-separated 0x-prefixed bytes, no '=')
        var hexParts = v.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // A value counts as raw hex only if every space-separated part is 0x followed by hex
        // digits and the value has no =, e.g. "0xa9 0x01 0x8d".
        if (hexParts.All(p => p.StartsWith("0x", StringComparison.OrdinalIgnoreCase) && p.Length >= 3
                            && p[2..].All(c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F')))
            && hexParts.Length > 0 && !v.Contains('='))
        {
            // Each part becomes one byte, and the group is appended as one custom block.
            var bytes = hexParts.Select(p => byte.Parse(p[2..], System.Globalization.NumberStyles.HexNumber)).ToArray();
            init.Custom(bytes);
            any = true;
            continue;
        }

        // Comma-joined presets: border=0,fill-screen=32
        foreach (var token in v.Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            var t = token.Trim();
            if (string.IsNullOrEmpty(t)) continue;
            // A token without = is neither a preset nor valid hex, so it is rejected.
            var eq = t.IndexOf('=');
            if (eq < 0)
                throw new ArgumentException($"Cannot parse --init token '{t}'. Expected key=value (e.g. border=0, fill-screen=32) or space-separated hex bytes (e.g. 0xa9 0x01 0x8d).");
            // Keys are lowercased, so Border=0 and border=0 are the same.
            var key = t[..eq].Trim().ToLowerInvariant();
            var val = t[(eq + 1)..].Trim();

            // Each preset calls one SfxInit method, e.g. border=0,fill-screen=32 calls
            // SetBorderColor(0) and then FillScreen(32).
            switch (key)
            {
                case "border":
                    init.SetBorderColor(ParseByte(val, key));
                    break;
                case "bg":
                    init.SetBackgroundColor(ParseByte(val, key));
                    break;
                case "fill-screen":
                    init.FillScreen(ParseByte(val, key));
                    break;
                case "fill-color":
                    init.FillColorRam(ParseByte(val, key));
                    break;
                case "jsr":
                    init.Jsr(ParseAddress(val, 0));
                    break;
                default:
                    throw new ArgumentException($"Unknown --init preset '{key}'. Valid keys: border, bg, fill-screen, fill-color, jsr.");
            }
            any = true;
        }
    }

    // Returns null unless some value produced at least one init step.
    return any ? init : null;
}

static byte ParseByte(string s, string context)
{
    s = s.Trim();
    // Accepts 0x, $ or decimal, e.g. $0B, 0x0B and 11 all give 11; values above 255 fail.
    if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase) && byte.TryParse(s[2..], System.Globalization.NumberStyles.HexNumber, null, out var hb)) return hb;
    if (s.StartsWith('$') && byte.TryParse(s[1..], System.Globalization.NumberStyles.HexNumber, null, out var h)) return h;
    if (byte.TryParse(s, out var dec)) return dec;
    throw new ArgumentException($"Cannot parse '{s}' as a byte for --init {context}. Use 0–255, $XX, or 0xXX.");
}
