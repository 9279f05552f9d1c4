// Sustituto (stand-in) del backend de CalraRex: arranque de consola de StandInBackend.
using CalraRex.Scanner.Stubs;

var codes = new List<string>();
string? rules = null, appVersion = null, appUrl = null;
int port = 5080;
var reports = Path.Combine(Path.GetTempPath(), "calrarex-informes");
for (int i = 0; i + 1 < args.Length; i += 2)
{
    switch (args[i])
    {
        case "--puerto": port = int.Parse(args[i + 1], System.Globalization.CultureInfo.InvariantCulture); break;
        case "--codigo": codes.Add(args[i + 1]); break;
        case "--reglas": rules = Path.GetFullPath(args[i + 1]); break;
        case "--version-app": appVersion = args[i + 1]; break;
        case "--url-app": appUrl = args[i + 1]; break;
        case "--informes": reports = Path.GetFullPath(args[i + 1]); break;
        default: Console.Error.WriteLine("Opción desconocida: " + args[i]); return 2;
    }
}

using var backend = new StandInBackend(port, codes, rules, appVersion, appUrl, reports);
backend.Start();
Console.WriteLine($"Backend de CalraRex de sustitución escuchando en {backend.Address} (informes en {reports})");
await Task.Delay(Timeout.Infinite);
return 0;
