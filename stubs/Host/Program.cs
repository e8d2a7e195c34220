// Host example: the panel's start. Loads the module with the instance folder (the current
// directory) and reads commands from standard input until its end or "quit".
using Host;

using var host = new ModuleHost(Directory.GetCurrentDirectory(), Console.Out);
string line;
while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
{
    if (string.IsNullOrWhiteSpace(line))
        continue;
    try
    {
        host.Execute(line);
    }
    catch (Exception e)
    {
        Console.WriteLine($"error: {e.Message}");
    }
}
