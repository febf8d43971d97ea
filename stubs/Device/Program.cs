// The device's start: launches the app like Android, then reads commands from stdin (one a line)
// and prints the text screen after each. The app's own console output goes to stderr, as an
// Android app's goes to the log. Usage: Device [--data FOLDER]
using System;
using DeviceStandIn;

var screen = Console.Out;
Console.SetOut(Console.Error);
string dataDir = args.Length == 2 && args[0] == "--data" ? args[1] : null;
using (var driver = Driver.Launch(dataDir))
{
    screen.Write(driver.Screen());
    string line;
    while ((line = Console.ReadLine()) != null)
    {
        line = line.Trim();
        if (line.Length == 0)
            continue;
        if (line == "quit")
            break;
        screen.WriteLine("> " + line);
        try
        {
            driver.Run(line);
        }
        catch (Exception e)
        {
            screen.WriteLine("? " + e.Message);
        }
        screen.Write(driver.Screen());
    }
}
