// The host editor's part: loads the Wwise module on a game-project folder ("-" for none), runs each action (a menu
// path, or a file of the project to double-click), lists what the Wwise name pickers offer, then unloads it.
using System;
using System.Linq;
using Stingray.Foundation.Host;
using Stingray.Module.Wwise;

var host = new StandInHost(args.Length > 0 && args[0] != "-" ? args[0] : null, Console.In);
var module = host.Construct<WwiseModule>();
module.Load(host.ProjectService);
foreach (string action in args.Skip(1))
{
	if (host.HostService.MenuActions.Any(menu_action => menu_action.Path == action))
		host.HostService.RunMenuItem(action);
	else
		host.AssetService.OpenAsset(action);
}
foreach (var provider in host.ElementService.Providers)
	Console.WriteLine($"{provider.Value.DisplayName}: {string.Join(", ", host.ElementService.GetElementNames(provider.Key))}");
module.Unload();
module.Dispose();
