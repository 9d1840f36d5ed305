// Stand-in for the POS host's plugin loading: sets PluginContext to the in-memory terminal,
// creates the plugin's IFrontPlugin class from its assembly, and stops it on Shutdown().
using System;
using System.Linq;
using System.Reflection;
using Resto.Front.Api;
using Resto.Front.Api.InMemory;

namespace FrontHost
{
    public sealed class PluginHost
    {
        private readonly Terminal _terminal;
        private readonly string _pluginPath;
        private IFrontPlugin _plugin;

        public PluginHost(Terminal terminal, string pluginPath)
        {
            _terminal = terminal;
            _pluginPath = pluginPath;
        }

        public void Start()
        {
            var shutdown = false;
            PluginContext.Initialize(_terminal, _terminal, _terminal, () => shutdown = true);
            var pluginType = Assembly.LoadFrom(_pluginPath).GetTypes()
                .First(t => typeof(IFrontPlugin).IsAssignableFrom(t) && !t.IsAbstract);
            _plugin = (IFrontPlugin)Activator.CreateInstance(pluginType);
            _terminal.Show($"[host] plugin {pluginType.FullName} created");
            if (shutdown)
            {
                _terminal.Show("[host] the plugin called Shutdown()");
                Stop();
            }
        }

        public void Stop()
        {
            if (_plugin == null)
                return;
            _plugin.Dispose();
            _plugin = null;
            _terminal.Show("[host] plugin stopped");
        }
    }
}
