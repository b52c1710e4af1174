// Stand-in for the Furion framework (not served): L.Text, the engine's Resources/Lang texts in the thread's UI culture.
using Microsoft.Extensions.Localization;

namespace Furion.Localization;

public static class L
{
    public static IStringLocalizer Text => App.GetService<IStringLocalizerFactory>().Create("Lang", App.AssemblyName);
}
