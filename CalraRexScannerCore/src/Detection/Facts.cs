/*
 * Turns scanner observations into flat facts keyed by field name, which detection rules read
 * instead of the typed observations. Fields lists the allowed field names for each target, and
 * rule validation checks indicators against that list. Each target has a factory that fills Values
 * with exactly those names and fills Details with Spanish-labelled evidence for findings. All
 * walks the observations lazily in a fixed order: processes first; then each Java process followed
 * by its modules and agents; then each Minecraft instance's mods, recent files and client-jar
 * checks; and finally loose artifacts. Module and agent facts consult the rule pack's benign lists
 * while they are being built.
 */
using CalraRex.Scanner.Core.Model;

namespace CalraRex.Scanner.Core.Detection;

/// <summary>
/// Un hecho observado: el sustrato del que cuentan las reglas. Las reglas no
/// acceden a las observaciones tipadas del escáner; leen los campos por nombre.
/// </summary>
public sealed class Facts
{
    /// <summary>
    /// These are the only valid rule targets, compared case-sensitively. RulePack.Validate rejects
    /// any rule whose Target is not in this set.
    /// </summary>
    public static readonly IReadOnlySet<string> Targets = new HashSet<string>(StringComparer.Ordinal)
    {
        "process", "module", "java_agent", "java_process", "mod", "file", "client_jar",
    };

    /// <summary>
    /// This is the field whitelist for each target. Each factory below fills Values with exactly
    /// these names, and IndicatorSpec.Validate accepts only fields listed here, so a new field must
    /// be added in both places.
    /// </summary>
    private static readonly Dictionary<string, HashSet<string>> Fields = new(StringComparer.Ordinal)
    {
        ["process"] = new(StringComparer.Ordinal)
        {
            "name", "path", "sha256", "signer", "signature_state", "product", "company",
            "description", "original_filename", "location", "parent_name", "is_java",
        },
        ["module"] = new(StringComparer.Ordinal)
        {
            "name", "path", "sha256", "signer", "signature_state", "product", "company",
            "description", "location", "known_benign",
        },
        ["java_agent"] = new(StringComparer.Ordinal)
        {
            "name", "path", "sha256", "exists", "class_prefix_hits", "class_name_hits", "known_benign",
        },
        ["java_process"] = new(StringComparer.Ordinal)
        {
            "main_class", "jvm_args", "game_args", "launcher", "loader", "minecraft_version",
            "is_minecraft", "has_javaagent_arg", "instrument_loaded",
            "instrument_without_agent", "unbacked_thread_count", "threads_state",
            "java_version", "java_vendor", "parent_process", "tweak_classes", "env_java_options",
        },
        ["mod"] = new(StringComparer.Ordinal)
        {
            "name", "path", "sha256", "loader", "mod_id", "mod_name", "mod_version",
            "class_prefix_hits", "class_name_hits", "enabled", "is_zip",
        },
        ["file"] = new(StringComparer.Ordinal)
        {
            "name", "path", "kind", "is_directory", "sha256", "label",
        },
        ["client_jar"] = new(StringComparer.Ordinal)
        {
            "version", "status", "jar_path", "active",
        },
    };

    /// <summary>Campos que conoce el objetivo; vacío si el objetivo no existe.</summary>
    public static IReadOnlySet<string> FieldsOf(string target) =>
        Fields.TryGetValue(target, out var fields) ? fields : new HashSet<string>();

    /// <summary>
    /// The constructor is private, so facts only come from the factories below. The dictionaries
    /// passed in are stored by reference, not copied.
    /// </summary>
    private Facts(string target, string key, string display, string? path, string? sha256,
                  bool attenuated, Dictionary<string, object?> values, SortedDictionary<string, string> details)
    {
        Target = target;
        Key = key;
        Display = display;
        Path = path;
        Sha256 = sha256;
        Attenuated = attenuated;
        Values = values;
        Details = details;
    }

    /// <summary>
    /// Target is always one of the Targets names, set by the factory that built the fact.
    /// </summary>
    public string Target { get; }

    /// <summary>Clave estable para agrupar varios hechos del mismo elemento.</summary>
    public string Key { get; }

    /// <summary>Cómo se cita este elemento en un hallazgo.</summary>
    public string Display { get; }

    /// <summary>Ruta del fichero afectado, si la hay.</summary>
    public string? Path { get; }

    /// <summary>
    /// Sha256 is always null for java_process and client_jar facts. For other targets it is
    /// whatever hash the observation carried, which may also be null.
    /// </summary>
    public string? Sha256 { get; }

    /// <summary>Fichero desactivado: manda menos que el activo, pero no se calla.</summary>
    public bool Attenuated { get; }

    /// <summary>
    /// Values is keyed by the names in Fields. A value is null when the observation did not supply
    /// it.
    /// </summary>
    public IReadOnlyDictionary<string, object?> Values { get; }

    /// <summary>
    /// Details holds evidence under Spanish keys, kept in ordinal key order so it always prints in
    /// the same order.
    /// </summary>
    public SortedDictionary<string, string> Details { get; }

    /// <summary>
    /// Low is a null-safe lowercasing used to build keys, so "Foo" and "foo" produce the same key.
    /// A null input gives "".
    /// </summary>
    private static string Low(string? s) => (s ?? "").ToLowerInvariant();

    /// <summary>
    /// Snake renders an enum member in lower snake_case, for example ScannerState.Ok becomes "ok".
    /// Rule values for state fields must use this form.
    /// </summary>
    private static string Snake(Enum e) =>
        System.Text.Json.JsonNamingPolicy.SnakeCaseLower.ConvertName(e.ToString());

    /// <summary>
    /// All is a lazy iterator: nothing is built until it is enumerated, and enumerating it twice
    /// rebuilds every fact.
    /// </summary>
    public static IEnumerable<Facts> All(Observations obs, RulePack pack)
    {
        foreach (var p in obs.Processes)
            yield return Process(p);
        foreach (var java in obs.JavaProcesses)
        {
            // Each Java process fact comes before its modules and agents. env_java_options comes
            // from the system-wide observation, so every Java process fact repeats the same value.
            yield return JavaProcess(java, obs.System);
            foreach (var m in java.Modules)
                yield return Module(m, java, pack);
            foreach (var a in java.JavaAgents)
                yield return Agent(a, java, pack);
        }
        foreach (var inst in obs.MinecraftInstances)
        {
            foreach (var m in inst.Mods)
                yield return Mod(m, inst);
            // Recent files and loose artifacts go through the same File factory, so a path that
            // appears in both yields two facts with the same Key.
            foreach (var f in inst.RecentFiles)
                yield return File(f);
            foreach (var c in inst.ClientJarChecks)
                yield return ClientJar(c, inst);
        }
        foreach (var f in obs.Artifacts)
            yield return File(f);
    }

    public static Facts Process(ProcessObservation p)
    {
        // signature_state is null when no signature was read, which differs from any snake_case
        // state value.
        var values = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["name"] = p.Name,
            ["path"] = p.Path,
            ["sha256"] = p.Sha256,
            ["signer"] = p.Signature?.Signer,
            ["signature_state"] = p.Signature is null ? null : Snake(p.Signature.State),
            ["product"] = p.Version?.ProductName,
            ["company"] = p.Version?.CompanyName,
            ["description"] = p.Version?.FileDescription,
            ["original_filename"] = p.Version?.OriginalFilename,
            ["location"] = Snake(p.Location),
            ["parent_name"] = p.ParentName,
            ["is_java"] = p.IsJava,
        };
        // Optional Details entries are added only when present, so absent data leaves no empty
        // keys. The PID is formatted with the invariant culture.
        var details = new SortedDictionary<string, string>(StringComparer.Ordinal)
        {
            ["pid"] = p.Pid.ToString(System.Globalization.CultureInfo.InvariantCulture),
        };
        if (p.Path is { } path) details["ruta"] = path;
        if (p.ParentName is { } parentName) details["proceso_padre"] = parentName;
        if (p.Signature?.Signer is { } signer) details["firmante"] = signer;
        if (p.Version?.ProductName is { } product) details["producto"] = product;
        // The key joins the lowercased name and path. For example, name "Java.exe" with a null
        // path gives "process:java.exe:". The PID is not part of the key, so two running copies of
        // one executable share it.
        return new Facts(
            "process", "process:" + Low(p.Name) + ":" + Low(p.Path),
            $"proceso {p.Name} (PID {p.Pid})", p.Path, p.Sha256, false, values, details);
    }

    public static Facts Module(ModuleObservation m, JavaProcessObservation owner, RulePack pack)
    {
        // Unlike Process, this reads m.Signature without a null check.
        var values = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["name"] = m.Name,
            ["path"] = m.Path,
            ["sha256"] = m.Sha256,
            ["signer"] = m.Signature.Signer,
            ["signature_state"] = Snake(m.Signature.State),
            ["product"] = m.Version?.ProductName,
            ["company"] = m.Version?.CompanyName,
            ["description"] = m.Version?.FileDescription,
            ["location"] = Snake(m.Location),
        };
        // known_benign is set after the other fields because the benign matcher reads this same
        // dictionary. It is true when the match against pack.BenignModules returns non-null.
        values["known_benign"] = BenignMatcher.Match(pack.BenignModules, "module", values) is not null;
        var details = new SortedDictionary<string, string>(StringComparer.Ordinal)
        {
            ["modulo"] = m.Name,
            ["ruta"] = m.Path,
            ["pid_java"] = owner.Pid.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["firma"] = Snake(m.Signature.State),
        };
        if (m.Signature.Signer is { } signer) details["firmante"] = signer;
        // The key uses the path alone, so the same DLL loaded in two Java processes gives two
        // facts with one key.
        return new Facts(
            "module", "module:" + Low(m.Path),
            $"DLL {m.Name} cargada en Java (PID {owner.Pid})", m.Path, m.Sha256, false, values, details);
    }

    public static Facts Agent(JavaAgentObservation a, JavaProcessObservation owner, RulePack pack)
    {
        var values = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["name"] = a.Name,
            ["path"] = a.Path,
            ["sha256"] = a.Sha256,
            ["exists"] = a.Exists,
            ["class_prefix_hits"] = a.ClassPrefixHits,
            ["class_name_hits"] = a.ClassNameHits,
        };
        // Like modules, known_benign is computed from the fields already filled, here against
        // pack.BenignAgents.
        values["known_benign"] = BenignMatcher.Match(pack.BenignAgents, "java_agent", values) is not null;
        // When the path is null or empty, the key falls back to the name. For example, an empty
        // path with name "Agent.jar" gives "agent:agent.jar".
        return new Facts(
            "java_agent", "agent:" + Low(string.IsNullOrEmpty(a.Path) ? a.Name : a.Path),
            $"agente Java {a.Name} (PID {owner.Pid})", a.Path, a.Sha256, false, values,
            new SortedDictionary<string, string>(StringComparer.Ordinal)
            {
                ["agente"] = a.Name,
                ["ruta"] = a.Path,
                ["pid_java"] = owner.Pid.ToString(System.Globalization.CultureInfo.InvariantCulture),
            });
    }

    public static Facts JavaProcess(JavaProcessObservation j, SystemObservation system)
    {
        // instrument_without_agent is true only when the instrument library is loaded, no
        // javaagent argument was seen, the command line was read, and the module scan state is Ok.
        // An unread command line or a failed module scan therefore cannot produce it. The thread
        // count is widened to long, the same type as IndicatorSpec.Min.
        var values = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["main_class"] = j.MainClass,
            ["jvm_args"] = j.JvmArgs,
            ["game_args"] = j.GameArgs,
            ["launcher"] = j.Launcher,
            ["loader"] = j.Loader,
            ["minecraft_version"] = j.MinecraftVersion,
            ["is_minecraft"] = j.IsMinecraft,
            ["has_javaagent_arg"] = j.HasJavaAgentArg,
            ["instrument_loaded"] = j.InstrumentLoaded,
            ["instrument_without_agent"] = j.InstrumentLoaded && !j.HasJavaAgentArg
                && j.CommandLineRead && j.ModulesState == ScannerState.Ok,
            ["unbacked_thread_count"] = (long)j.UnbackedThreads.Count,
            ["threads_state"] = Snake(j.ThreadsState),
            ["java_version"] = j.JavaVersion,
            ["java_vendor"] = j.JavaVendor,
            ["parent_process"] = j.ParentProcess,
            ["tweak_classes"] = j.TweakClasses,
            ["env_java_options"] = system.JavaEnvOptions,
        };
        var details = new SortedDictionary<string, string>(StringComparer.Ordinal)
        {
            ["pid"] = j.Pid.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["ejecutable"] = j.ExePath,
        };
        if (j.MainClass is { } mainClass) details["clase_principal"] = mainClass;
        if (j.MinecraftVersion is { } version) details["version_minecraft"] = version;
        if (j.Launcher is { } launcher) details["launcher"] = launcher;
        // Each thread outside any module is listed as id@start address, separated by commas.
        if (j.UnbackedThreads.Count > 0)
            details["hilos_fuera_de_modulo"] = string.Join(", ",
                j.UnbackedThreads.Select(t => $"{t.ThreadId}@{t.StartAddress}"));
        // Backslashes are replaced before GetFileName, so a Windows path splits on any OS:
        // "C:\jdk\bin\javaw.exe" gives "javaw.exe". The key pairs the executable with the game
        // directory.
        return new Facts(
            "java_process", "java:" + Low(j.ExePath) + ":" + Low(j.GameDir),
            $"proceso Java {System.IO.Path.GetFileName(j.ExePath.Replace('\\', '/'))} (PID {j.Pid})",
            j.ExePath, null, false, values, details);
    }

    public static Facts Mod(ModObservation m, MinecraftInstanceObservation inst)
    {
        var values = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["name"] = m.FileName,
            ["path"] = m.Path,
            ["sha256"] = m.Sha256,
            ["loader"] = m.Loader,
            ["mod_id"] = m.ModId,
            ["mod_name"] = m.ModName,
            ["mod_version"] = m.ModVersion,
            ["class_prefix_hits"] = m.ClassPrefixHits,
            ["class_name_hits"] = m.ClassNameHits,
            ["enabled"] = m.Enabled,
            ["is_zip"] = m.IsZip,
        };
        var details = new SortedDictionary<string, string>(StringComparer.Ordinal)
        {
            ["fichero"] = m.FileName,
            ["ruta"] = m.Path,
            ["carpeta_juego"] = inst.GameDir,
            ["activo"] = m.Enabled ? "si" : "no (desactivado, el loader no lo carga)",
        };
        // These extra Details entries appear only when the mod carries the value or produced hits.
        if (m.ModId is { } id) details["id_mod"] = id;
        if (m.ModVersion is { } ver) details["version_mod"] = ver;
        if (m.Loader is { } loader) details["loader"] = loader;
        if (m.ClassPrefixHits.Count > 0) details["paquetes_encontrados"] = string.Join(", ", m.ClassPrefixHits);
        if (m.ClassNameHits.Count > 0) details["clases_encontradas"] = string.Join(", ", m.ClassNameHits);
        // For example, file "x.jar" with mod id "xmod" is shown as "mod x.jar (id xmod)". Without
        // an id it is just the file name.
        var display = m.ModId is null ? m.FileName : m.FileName + " (id " + m.ModId + ")";
        // The key prefers the content hash, left as is rather than lowercased, so identical jars
        // under different names share a key. It falls back to the lowercased path when there is no
        // hash. Disabled mods are still emitted, marked Attenuated.
        return new Facts(
            "mod", "mod:" + (m.Sha256 ?? Low(m.Path)), "mod " + display, m.Path, m.Sha256,
            !m.Enabled, values, details);
    }

    public static Facts File(FileObservation f)
    {
        var values = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["name"] = f.Name,
            ["path"] = f.Path,
            ["kind"] = f.Kind,
            ["is_directory"] = f.IsDirectory,
            ["sha256"] = f.Sha256,
            ["label"] = f.Label,
        };
        var details = new SortedDictionary<string, string>(StringComparer.Ordinal)
        {
            ["ruta"] = f.Path,
            ["tipo"] = f.Kind,
        };
        // LastWriteUtc goes only into Details, so no rule can match on it because it is not a
        // field.
        if (f.Label is { } label) details["cliente"] = label;
        if (f.LastWriteUtc is { } modified) details["modificado_utc"] = modified;
        return new Facts(
            "file", "file:" + Low(f.Path), (f.IsDirectory ? "carpeta " : "fichero ") + f.Path, f.Path,
            f.Sha256, false, values, details);
    }

    /// <summary>
    /// The key joins the game directory and version, giving one fact per version per instance. A
    /// missing SHA-1 shows as "" in Details, and Sha256 always stays null.
    /// </summary>
    public static Facts ClientJar(ClientJarCheck c, MinecraftInstanceObservation inst) => new(
        "client_jar", "client_jar:" + Low(inst.GameDir) + ":" + c.Version,
        "client.jar de la versión " + c.Version, c.JarPath, null, false,
        new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["version"] = c.Version,
            ["status"] = Snake(c.Status),
            ["jar_path"] = c.JarPath,
            ["active"] = c.Active,
        },
        new SortedDictionary<string, string>(StringComparer.Ordinal)
        {
            ["version"] = c.Version,
            ["jar"] = c.JarPath,
            ["carpeta_juego"] = inst.GameDir,
            ["sha1_esperado"] = c.ExpectedSha1 ?? "",
            ["sha1_real"] = c.ActualSha1 ?? "",
            ["en_uso"] = c.Active ? "si" : "no",
        });
}
