// STAND-IN for the GarveVan central server (see CentralServer.cs): a console program.
//   dotnet run --project stubs/GarveVanServer -- [--port 7171] --user ayse:parola[:rol] --host "A Blok:erisim123"
// Console commands change a region's state and push it to the viewers:
//   alarm <hostId> <regionId> | normal <hostId> <regionId> | unknown <hostId> <regionId>
using Shared;
using GarveVanServer;

const string Usage = "Kullanım: GarveVanServer [--port N] --user ad:parola[:rol] ... --host \"ad:erişim_parolası\" ...";

var port = NetUtil.DefaultServerPort;
using var server = new CentralServer(Path.Combine(AppContext.BaseDirectory, "placeholder.jpg"), Console.WriteLine);
for (var i = 0; i < args.Length; i += 2)
{
    var value = i + 1 < args.Length ? args[i + 1] : null;
    var parts = value?.Split(':') ?? [];
    switch (args[i])
    {
        case "--port" when int.TryParse(value, out port):
            break;
        case "--user" when parts.Length is 2 or 3:
            server.AddUser(parts[0], parts[1], parts.Length == 3 ? parts[2] : "staff");
            break;
        case "--host" when parts.Length == 2:
            server.AddHost(parts[0], parts[1]);
            break;
        default:
            Console.Error.WriteLine(Usage);
            return 2;
    }
}

server.Start(port);
Console.WriteLine($"GarveVan sunucu yer tutucusu 127.0.0.1:{server.Port} üzerinde dinliyor.");
Console.WriteLine($"Sertifika parmak izi: {Tls.FormatFingerprint(server.Fingerprint)}");
foreach (var host in server.Hosts)
{
    Console.WriteLine($"Bilgisayar: {host.Id} ({HostIds.Format(host.Id)}) \"{host.Name}\", gelen dosyalar: {host.IncomingFolder}");
}

while (Console.ReadLine() is { } line)
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    if (words is [AlarmStates.Alarm or AlarmStates.Normal or AlarmStates.Unknown, var hostId, var regionId])
    {
        try { await server.SetStateAsync(hostId, regionId, words[0]); }
        catch (ArgumentException ex) { Console.WriteLine(ex.Message); }
    }
    else
    {
        Console.WriteLine("Komutlar: alarm|normal|unknown <hostId> <regionId>");
    }
}

// Standart girdi kapandıysa (arka planda çalışırken) sunucu çalışmayı sürdürür.
await Task.Delay(Timeout.Infinite);
return 0;
