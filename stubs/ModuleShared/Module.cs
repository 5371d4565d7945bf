// Stand-in for AMP's module API (ModuleShared): the module's entry point, its settings and the attributes
// the module tags them with. Only the members the module and the host stand-in call.
namespace ModuleShared
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Reflection;
    using System.Text.RegularExpressions;

    public abstract class AppModule
    {
        public abstract bool HasFrontendContent { get; }
        public abstract IEnumerable<SettingStore> SettingStores { get; }
        public abstract void Init(out IApplicationWrapper Application, out WebMethodsBase APIMethods);
    }

    public class WebMethodsBase
    {
    }

    public class SettingSectionStore
    {
    }

    public abstract class SettingStore
    {
        //name -> value of each setting tagged with a webSettingName, from every section of the store
        public Dictionary<string, object> GetAllTaggedValues()
        {
            var values = new Dictionary<string, object>();

            foreach (var section in GetType().GetFields().Where(f => typeof(SettingSectionStore).IsAssignableFrom(f.FieldType)))
            {
                object store = section.GetValue(this);

                foreach (var field in section.FieldType.GetFields())
                {
                    string name = field.GetCustomAttribute<WebSettingAttribute>()?.WebSettingName;

                    if (!string.IsNullOrEmpty(name))
                    {
                        values[name] = field.GetValue(store);
                    }
                }
            }

            return values;
        }
    }

    public static class SelectionSources
    {
        public static IEnumerable<string> IPSelectionSource()
        {
            return new[] { "0.0.0.0" }.Concat(Dns.GetHostAddresses(Dns.GetHostName()).Select(ip => ip.ToString()));
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class WebSettingAttribute : Attribute
    {
        public string Name, Description, DataType, WebSettingName;
        public bool Hidden;

        public WebSettingAttribute(string name, string description = "", bool hidden = false, string dataType = null, string webSettingName = null)
        {
            Name = name;
            Description = description;
            Hidden = hidden;
            DataType = dataType;
            WebSettingName = webSettingName;
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class ProvisionSettingAttribute : Attribute
    {
        public string Name, Type;
        public object DefaultValue;

        public ProvisionSettingAttribute(string name, string type, object defaultValue = null)
        {
            Name = name;
            Type = type;
            DefaultValue = defaultValue;
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class StringSelectionSourceAttribute : Attribute
    {
        public Type SourceType;
        public string Member;

        public StringSelectionSourceAttribute(Type sourceType, string member)
        {
            SourceType = sourceType;
            Member = member;
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class RelatedSettingAttribute : Attribute
    {
        public string Name;

        public RelatedSettingAttribute(string name)
        {
            Name = name;
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class StoreEncryptedAttribute : Attribute
    {
        public bool Encrypted;

        public StoreEncryptedAttribute(bool encrypted)
        {
            Encrypted = encrypted;
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ScheduleableTaskAttribute : Attribute
    {
        public string Description;

        public ScheduleableTaskAttribute(string description)
        {
            Description = description;
        }
    }

    //marks a method that takes the log lines its pattern matches; lower priorities are tried first
    [AttributeUsage(AttributeTargets.Method)]
    public class MessageHandlerAttribute : Attribute
    {
        public Regex Pattern;
        public int Priority;

        public MessageHandlerAttribute(string pattern, int priority = 0, RegexOptions options = RegexOptions.None)
        {
            Pattern = new Regex(pattern, options);
            Priority = priority;
        }
    }
}
