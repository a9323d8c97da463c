// Stand-in for the Windows sc.exe used off Windows (run through the sc.exe script next to this
// file). Supports create, config, qc, query, start, stop and delete over the same service table as
// the ServiceController stand-in, printing what sc.exe prints and exiting with its error codes.
using System.ServiceProcess;

namespace ServiceControl;

/// <summary>
/// Checks the verb, then the service name, then the option pairs, printing ERROR and the usage text
/// with exit code 1 on the first bad one. Otherwise it runs the verb against ServiceTable. A
/// ServiceFailure from any verb is printed as an sc.exe FAILED block and its Code becomes the exit
/// status.
/// </summary>
internal static class Program
{
    private const string Usage =
        """
        DESCRIPTION:
                SC is a command line program used for communicating with the
                Service Control Manager and services (stand-in, service table in SERVICE_CONTROL_DIR).
        USAGE:
                sc.exe create <name> binPath= <command line> [DisplayName= <text>] [start= auto|demand|disabled]
                sc.exe config <name> [binPath= <command line>] [DisplayName= <text>] [start= auto|demand|disabled]
                sc.exe qc|query|start|stop|delete <name>
        """;

    private static int Main(string[] args)
    {
        if (args.Length < 2)
            return Fail(args.Length == 0 ? null : $"Missing service name for '{args[0]}'.");
        var verb = args[0].ToLowerInvariant();
        var name = args[1];
        if (verb is not ("create" or "config" or "qc" or "query" or "start" or "stop" or "delete"))
            return Fail($"Unknown command '{args[0]}'.");
        if (!ServiceTable.IsValidName(name))
            return Fail($"Invalid service name '{name}'.");

        Dictionary<string, string> options;
        try
        {
            options = ParseOptions(args.AsSpan(2), verb);
        }
        catch (ArgumentException e)
        {
            return Fail(e.Message);
        }

        try
        {
            switch (verb)
            {
                case "create":
                    return Create(name, options);
                case "config":
                    var record = ServiceTable.Open(name);
                    Apply(record, options);
                    ServiceTable.Save(record);
                    Console.WriteLine("[SC] ChangeServiceConfig SUCCESS");
                    return 0;
                case "qc":
                    QueryConfig(ServiceTable.Open(name));
                    return 0;
                case "query":
                    var toQuery = ServiceTable.Open(name);
                    Console.WriteLine("[SC] QueryServiceStatus SUCCESS");
                    PrintStatus(toQuery);
                    return 0;
                case "start":
                    var toStart = ServiceTable.Open(name);
                    ServiceTable.Start(toStart);
                    Console.WriteLine("[SC] StartService SUCCESS");
                    PrintStatus(toStart);
                    return 0;
                case "stop":
                    var toStop = ServiceTable.Open(name);
                    ServiceTable.Stop(toStop);
                    Console.WriteLine("[SC] ControlService SUCCESS");
                    PrintStatus(toStop);
                    return 0;
                case "delete":
                    ServiceTable.Delete(ServiceTable.Open(name));
                    Console.WriteLine("[SC] DeleteService SUCCESS");
                    return 0;
                default:
                    return Fail($"Unknown command '{args[0]}'.");
            }
        }
        catch (ServiceFailure e)
        {
            Console.WriteLine($"[SC] {e.Api} FAILED {e.Code}:");
            Console.WriteLine();
            Console.WriteLine(WindowsMessage(e));
            Console.WriteLine();
            return e.Code; // A POSIX exit status keeps only the low 8 bits (1060 is seen as 36).
        }
    }

    private static int Create(string name, Dictionary<string, string> options)
    {
        if (ServiceTable.Find(name) is not null)
            throw new ServiceFailure("CreateService", 1073, "The specified service already exists.");
        if (!options.ContainsKey("binpath="))
            return Fail("create needs binPath= <command line>.");
        var record = new ServiceRecord { ServiceName = name, DisplayName = name, StartType = ServiceStartMode.Manual };
        Apply(record, options);
        ServiceTable.Save(record);
        Console.WriteLine("[SC] CreateService SUCCESS");
        return 0;
    }

    private static Dictionary<string, string> ParseOptions(ReadOnlySpan<string> args, string verb)
    {
        var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (verb is not ("create" or "config"))
            return args.Length == 0 ? options : throw new ArgumentException($"'{verb}' takes no options.");
        for (var i = 0; i < args.Length; i += 2)
        {
            var option = args[i].ToLowerInvariant();
            // Only binPath=, DisplayName= and start= are accepted here, while the real sc.exe also
            // takes options such as type=, obj=, depend= and password=.
            if (option is not ("binpath=" or "displayname=" or "start="))
                throw new ArgumentException($"Unknown option '{args[i]}' (write the option, then '=', then a space and the value).");
            if (i + 1 >= args.Length)
                throw new ArgumentException($"Option '{args[i]}' needs a value.");
            if (option == "start=" && args[i + 1].ToLowerInvariant() is not ("auto" or "demand" or "disabled"))
                throw new ArgumentException($"start= must be auto, demand or disabled, not '{args[i + 1]}'.");
            if (option == "binpath=" && string.IsNullOrWhiteSpace(args[i + 1]))
                throw new ArgumentException("binPath= must not be empty.");
            options[option] = args[i + 1];
        }
        return options;
    }

    private static void Apply(ServiceRecord record, Dictionary<string, string> options)
    {
        if (options.TryGetValue("binpath=", out var binaryPath))
            record.BinaryPath = binaryPath;
        if (options.TryGetValue("displayname=", out var displayName))
            record.DisplayName = displayName;
        if (options.TryGetValue("start=", out var start))
        {
            record.StartType = start.ToLowerInvariant() switch
            {
                "auto" => ServiceStartMode.Automatic,
                "disabled" => ServiceStartMode.Disabled,
                _ => ServiceStartMode.Manual,
            };
        }
    }

    private static void QueryConfig(ServiceRecord record)
    {
        var startType = record.StartType switch
        {
            ServiceStartMode.Boot => "0   BOOT_START",
            ServiceStartMode.System => "1   SYSTEM_START",
            ServiceStartMode.Automatic => "2   AUTO_START",
            ServiceStartMode.Disabled => "4   DISABLED",
            _ => "3   DEMAND_START",
        };
        Console.WriteLine("[SC] QueryServiceConfig SUCCESS");
        Console.WriteLine();
        Console.WriteLine($"        SERVICE_NAME: {record.ServiceName}");
        // TYPE, ERROR_CONTROL, LOAD_ORDER_GROUP, TAG, DEPENDENCIES and SERVICE_START_NAME are
        // fixed text here, whereas the real sc.exe prints the values stored for the service.
        Console.WriteLine("        TYPE               : 10  WIN32_OWN_PROCESS");
        Console.WriteLine($"        START_TYPE         : {startType}");
        Console.WriteLine("        ERROR_CONTROL      : 1   NORMAL");
        Console.WriteLine($"        BINARY_PATH_NAME   : {record.BinaryPath}");
        Console.WriteLine("        LOAD_ORDER_GROUP   :");
        Console.WriteLine("        TAG                : 0");
        Console.WriteLine($"        DISPLAY_NAME       : {record.DisplayName}");
        Console.WriteLine("        DEPENDENCIES       :");
        Console.WriteLine("        SERVICE_START_NAME : LocalSystem");
    }

    private static void PrintStatus(ServiceRecord record)
    {
        var running = ServiceTable.GetStatus(record) == ServiceControllerStatus.Running;
        Console.WriteLine();
        Console.WriteLine($"        SERVICE_NAME: {record.ServiceName}");
        Console.WriteLine("        TYPE               : 10  WIN32_OWN_PROCESS");
        // Only RUNNING or STOPPED is ever shown, while the real sc.exe can also report pending
        // states and prints CHECKPOINT and WAIT_HINT lines as well.
        Console.WriteLine(running ? "        STATE              : 4  RUNNING" : "        STATE              : 1  STOPPED");
        Console.WriteLine("        WIN32_EXIT_CODE    : 0  (0x0)");
        Console.WriteLine("        SERVICE_EXIT_CODE  : 0  (0x0)");
    }

    private static string WindowsMessage(ServiceFailure e) => e.Code switch
    {
        1060 => "The specified service does not exist as an installed service.",
        2 => e.InnerException?.Message ?? e.Message,
        _ => e.Message,
    };

    private static int Fail(string? message)
    {
        if (message is not null)
            Console.WriteLine($"ERROR: {message}");
        Console.WriteLine(Usage);
        return 1;
    }
}
