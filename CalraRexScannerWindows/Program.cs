/*
 * Runs in one of two modes, chosen by the arguments. With --verificar it only checks a saved
 * report and exits. Otherwise it picks the platform services, opens an anonymizing log and loads
 * the stored rules. With --api it also checks for a newer app, tries to update the rules and,
 * given --codigo, opens a review session. It then runs the scan pipeline, builds and saves the
 * report and prints a summary. The report is uploaded only when a session was opened. Exit code 0
 * means success, 1 a failed session, upload or report check, and 2 wrong usage.
 */
using System.Text;
using CalraRex.Scanner.Core.Api;
using CalraRex.Scanner.Core.Logging;
using CalraRex.Scanner.Core.Platform;
using CalraRex.Scanner.Core.Privacy;
using CalraRex.Scanner.Core.Reporting;
using CalraRex.Scanner.Core.Scanner;
using CalraRex.Scanner.Core.Update;
using CalraRex.Scanner.Core.Util;

namespace CalraRex.Scanner.Windows
{
    /// <summary>
    /// Arranque de consola: reglas, comprobación de versión, sesión de revisión, análisis, informe
    /// firmado y envío; o la verificación de un informe guardado.
    /// </summary>
    public static class Program
    {
        private const string Usage =
            "Uso:\n" +
            "  CalraRexScanner [--codigo SC-XXXX-XXXX] [--api URL] [--carpeta DIR]... [--salida INFORME.json]\n" +
            "  CalraRexScanner --verificar INFORME.json [--clave CLAVE_BASE64]";

        public static async Task<int> Main(string[] args)
        {
            Console.OutputEncoding = Encoding.UTF8;
            // Arguments are read strictly as name/value pairs. Any name outside the six known
            // ones, or a name with no value after it, ends the run with code 2. Values are never
            // checked, so "--api --codigo" takes "--codigo" as the address. Repeated names build
            // up in order: "--carpeta A --carpeta B" stores ["A", "B"].
            var options = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            for (int i = 0; i < args.Length; i += 2)
            {
                if (args[i] is not ("--codigo" or "--api" or "--carpeta" or "--salida" or "--verificar" or "--clave") || i + 1 >= args.Length)
                    return WrongUse();
                if (!options.TryGetValue(args[i], out var values)) options[args[i]] = values = [];
                values.Add(args[i + 1]);
            }
            // The last value given wins, so "--api X --api Y" uses Y. Only --carpeta is read as a
            // whole list.
            string? Option(string name) => options.TryGetValue(name, out var v) ? v[^1] : null;

            // --verificar takes priority over every other option. The scan options given with it
            // are ignored, and only --clave is used.
            if (Option("--verificar") is { } reportPath) return Verify(reportPath, Option("--clave"));
            // A review code can only be sent to a server, so --codigo without --api is wrong
            // usage.
            if (Option("--codigo") is not null && Option("--api") is null) return WrongUse();
            ApiClient? api = null;
            // ApiClient refuses plain HTTP except on loopback; a bad address is a wrong use.
            try { if (Option("--api") is { } address) api = new ApiClient(new Uri(address), UpdateChecker.CurrentVersion()); }
            catch (Exception ex) when (ex is UriFormatException or ArgumentException)
            {
                Console.Error.WriteLine(ex.Message);
                return WrongUse();
            }
            // A null client is allowed in a using declaration. It is disposed on every return from
            // Main after this point, including the early ones.
            using var client = api;

            // Off Windows, processes come from a basic provider, while modules, threads,
            // signatures and version info come from null providers. Checks that rely on them have
            // nothing to work with there.
            var platform = OperatingSystem.IsWindows()
                ? WindowsPlatform.Create()
                : new PlatformServices(new BasicProcessProvider(), new NullModuleProvider(), new NullThreadInspector(),
                    new NullSignatureVerifier(), new NullVersionInfoReader(), new BasicSystemInfoProvider(), KnownFolders.FromEnvironment());
            var dataDir = Path.Combine(platform.Folders.LocalAppData, "CalraRex");
            // Every log line goes through the current user's path anonymizer before it is written.
            using var log = new FileLogger(Path.Combine(dataDir, "logs"), PathAnonymizer.ForCurrentUser(platform.Folders).AnonymizeText);
            var store = new RuleStore(Path.Combine(dataDir, "rules"), RuleStore.TryCreateVerifier(log), log);
            // These are the starting rules. The update below may replace them, and they are kept
            // when it cannot.
            var rules = store.LoadBest();
            // Sha256File gives null when the executable cannot be read. The report then carries an
            // empty hash instead of failing.
            var tool = new ToolInfo(UpdateChecker.CurrentVersion(), Hashing.Sha256File(typeof(Program).Assembly.Location) ?? "");

            ReviewSession? session = null;
            if (client is not null)
            {
                try
                {
                    // A failed version check is only a warning, and the scan still goes ahead.
                    if (await UpdateChecker.CheckAsync(client, CancellationToken.None) is { } app)
                        Console.WriteLine($"Hay una versión nueva de CalraRex Scanner: {app.Version}. Descárgala en {app.Url}");
                }
                catch (ApiException ex)
                {
                    log.Warn("programa", "no se pudo comprobar si hay una versión nueva", ex);
                    Console.WriteLine("Aviso: " + ex.Message);
                }
                try
                {
                    // A null result from TryUpdateAsync keeps the rules already loaded.
                    rules = await store.TryUpdateAsync(client, rules, CancellationToken.None) ?? rules;
                }
                // RuleStore lets a pack that does not parse reach its caller; the scan goes on with
                // the rules it had.
                catch (Exception ex) when (ex is ApiException or InvalidDataException)
                {
                    log.Warn("programa", "no se pudieron actualizar las reglas", ex);
                    Console.WriteLine("Aviso: " + ex.Message);
                }
                if (Option("--codigo") is { } code)
                {
                    try
                    {
                        // A session cannot be opened without a server. A failure here ends the run
                        // with code 1 before anything is scanned, so no report is written.
                        session = await client.OpenSessionAsync(code, tool, CancellationToken.None);
                    }
                    catch (ApiException ex)
                    {
                        log.Warn("programa", "no se pudo abrir la sesión de revisión", ex);
                        Console.WriteLine(ex.Message);
                        return 1;
                    }
                    Console.WriteLine($"Sesión de revisión abierta ({session.SessionId}).");
                }
            }

            Console.WriteLine($"Reglas {rules.Pack.Version} ({rules.Source}).");
            // Every --carpeta value is passed on as an extra game folder, in the order given.
            var ctx = new ScanContext(platform, rules.Pack, log,
                new ScanOptions { ExtraGameDirs = options.TryGetValue("--carpeta", out var dirs) ? dirs : [] });
            var result = new ScanPipeline().Run(ctx, new ConsoleProgress());

            // The session is null when none was opened. The report records the rule pack's hash
            // and source, so a reader can see which rules produced the findings.
            var report = ReportBuilder.Build(result, tool, rules.Pack, rules.Sha256, rules.Source, session);
            // Without --salida, the default name is resolved against the current directory. Making
            // it absolute lets the printed location point to the real file.
            var output = Path.GetFullPath(Option("--salida") ?? ReportStore.DefaultFileName(report));
            ReportStore.Save(report, output);

            Console.WriteLine();
            Console.WriteLine($"Resultado: {report.Summary.StatusLabel} ({report.Summary.Display})");
            Console.WriteLine($"Cobertura: {report.Summary.Coverage}");
            foreach (var note in report.Summary.CoverageNotes) Console.WriteLine("  - " + note);
            foreach (var f in report.Findings) Console.WriteLine($"  [{f.Level}] {f.Evidence} ({f.Id})");
            Console.WriteLine("Informe guardado en " + output);

            // Without a session the report is only saved locally, and the run counts as a success.
            if (client is null || session is null) return 0;
            try
            {
                var upload = await client.UploadReportAsync(ReportBuilder.ToJsonBytes(report), session.SessionId, CancellationToken.None);
                // MatchesClient is nullable. Only true prints the confirmation; false and null
                // both print the negative message.
                Console.WriteLine($"Informe enviado: {upload.ReportId}. Estado en el servidor: {upload.ServerStatus ?? "-"}. " +
                                  (upload.MatchesClient == true ? "El servidor confirma que coincide con el tuyo." : "El servidor NO lo ha dado por coincidente."));
                return 0;
            }
            catch (ApiException ex)
            {
                log.Warn("programa", "no se pudo enviar el informe", ex);
                Console.WriteLine(ex.Message);
                return 1;
            }
        }

        /// <summary>Integridad del informe y, con la clave de la sesión, su firma.</summary>
        private static int Verify(string path, string? keyBase64)
        {
            byte[]? key;
            // The key is optional. Text that is not valid Base64 counts as wrong usage (code 2),
            // not as a failed check.
            try { key = keyBase64 is null ? null : Convert.FromBase64String(keyBase64); }
            catch (FormatException) { return WrongUse(); }
            byte[] json;
            try { json = File.ReadAllBytes(path); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Console.WriteLine("No se pudo leer el informe: " + ex.Message);
                return 1;
            }
            // Without a key only integrity can be checked. SignatureOk is then never true, so the
            // shorter "intact" message is printed.
            var result = ReportVerifier.Verify(json, key);
            if (!result.Ok)
            {
                Console.WriteLine("El informe NO es válido: " + result.Problem);
                return 1;
            }
            Console.WriteLine(result.SignatureOk == true ? "El informe está intacto y la firma de la sesión es válida." : "El informe está intacto.");
            return 0;
        }

        private static int WrongUse()
        {
            // Usage goes to standard error, keeping it apart from normal output. Code 2 separates
            // misuse from runtime failures.
            Console.Error.WriteLine(Usage);
            return 2;
        }

        /// <summary>Escribe cada aviso en cuanto llega y en su orden (Progress&lt;T&gt; los publicaría desordenados).</summary>
        private sealed class ConsoleProgress : IProgress<ScanProgress>
        {
            /// <summary>
            /// Percent is right-aligned to three characters, so 7 prints as "[  7%]" and the lines
            /// stay lined up.
            /// </summary>
            public void Report(ScanProgress value) => Console.WriteLine($"[{value.Percent,3}%] {value.Message}");
        }
    }
}
