// Stand-in for the Visual Basic runtime (Microsoft.VisualBasic.dll): Debian's Mono ships only its reference
// assemblies, and NuGet's package lacks Strings.Replace, DateAndTime and Interaction.SaveSetting.
// It holds only what the converted program uses.
using Microsoft.Win32;
using System;

namespace Microsoft.VisualBasic
{
    public static class Strings
    {
        public static string Replace(string Expression, string Find, string Replacement)
        {
            // Visual Basic's Strings.Replace returns a copy for an empty Find and Nothing for an
            // empty Expression; this one throws on an empty Find or a null Expression.
            return Expression.Replace(Find, Replacement);
        }
    }

    public static class DateAndTime
    {
        public static DateTime Now
        {
            get { return DateTime.Now; }
        }
    }

    public static class Interaction
    {
        // As Visual Basic does: HKEY_CURRENT_USER\Software\VB and VBA Program Settings\<AppName>\<Section>, value <Key>
        public static void SaveSetting(string AppName, string Section, string Key, string Setting)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\VB and VBA Program Settings\" + AppName + @"\" + Section))
            {
                key.SetValue(Key, Setting);
            }
        }
    }
}

namespace Microsoft.VisualBasic.CompilerServices
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class StandardModuleAttribute : Attribute
    {
    }

    public static class Conversions
    {
        public static string ToString(object Value)
        {
            return Convert.ToString(Value);
        }

        public static string ToString(int Value)
        {
            return Value.ToString();
        }
    }
}

namespace Microsoft.VisualBasic.ApplicationServices
{
    public class ConsoleApplicationBase
    {
    }
}

namespace Microsoft.VisualBasic.Devices
{
    public class Computer
    {
    }
}
