// Stand-in for the POS host program: reads the terminal's data file, loads the plugin with its
// config file, and reads the cashier's commands from standard input.
using System;
using System.IO;
using Resto.Front.Api.InMemory;

namespace FrontHost
{
    public static class Program
    {
        private const string Help = "Commands: new | add <product> [amount] | remove <item number> | button <caption> | pay | show | restart | quit";

        /// <summary>
        /// Arguments: [terminal data file] [plugin config file] [plugin assembly].
        /// </summary>
        public static void Main(string[] args)
        {
            var dataPath = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "terminal.json");
            var configPath = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "plugin.config");
            var pluginPath = args.Length > 2 ? args[2] : Path.Combine(AppContext.BaseDirectory, "Get.Front.Logus.dll");
            // The plugin's settings are read from this file when it first uses them.
            AppContext.SetData("APP_CONFIG_FILE", Path.GetFullPath(configPath));

            var terminal = new Terminal(TerminalData.Load(dataPath));
            var host = new PluginHost(terminal, Path.GetFullPath(pluginPath));
            host.Start();
            Console.WriteLine(Help);

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0)
                    continue;
                try
                {
                    switch (words[0])
                    {
                        case "new":
                            Console.WriteLine($"[terminal] order {terminal.NewOrder().Number} opened");
                            break;
                        case "add":
                            terminal.AddProduct(words[1], words.Length > 2 ? decimal.Parse(words[2]) : 1);
                            break;
                        case "remove":
                            terminal.RemoveItem(int.Parse(words[1]));
                            break;
                        case "button":
                            terminal.PressButton(string.Join(' ', words, 1, words.Length - 1));
                            break;
                        case "pay":
                            terminal.Pay();
                            break;
                        case "show":
                            Console.WriteLine(terminal.CurrentOrder == null ? "No order is open." : terminal.Describe(terminal.CurrentOrder));
                            break;
                        case "restart":
                            host.Stop();
                            host.Start();
                            break;
                        case "quit":
                            host.Stop();
                            return;
                        default:
                            Console.WriteLine(Help);
                            break;
                    }
                }
                catch (Exception e) when (e is ArgumentException || e is InvalidOperationException || e is FormatException || e is IndexOutOfRangeException)
                {
                    Console.WriteLine($"[host] {e.Message}");
                }
            }
            host.Stop();
        }
    }
}
