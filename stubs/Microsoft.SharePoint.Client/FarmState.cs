// Part of the stand-in for SharePoint Online CSOM (Microsoft.SharePoint.Client, not served): what SharePointOnlineFarm
// writes to its state file and reads back at the next start of the process, as the service keeps its sites. That is
// the sites and deleted sites with all their objects (webs, lists with their fields, views, settings and items,
// folders, files with their content, site users and groups, permission levels, role assignments, recycle bins),
// the tenants' settings and hub sites (Tenant.cs) and the published retention labels (CompliancePolicy.cs). Every
// field of the stand-in's objects is written, their links to each other as references; the context a query bound an
// object to is not.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Microsoft.Online.SharePoint.TenantAdministration;
using Microsoft.SharePoint.Client.CompliancePolicy;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Microsoft.SharePoint.Client
{
    internal class FarmState
    {
        public ConcurrentDictionary<string, Site> Sites;
        public ConcurrentDictionary<string, Site> DeletedSites;
        public ConcurrentDictionary<string, Tenant.TenantSettings> TenantSettings;
        public ConcurrentDictionary<string, HubSiteProperties> HubSites;
        public ConcurrentDictionary<string, List<ComplianceTag>> RetentionLabels;

        static readonly JsonSerializerSettings settings = new JsonSerializerSettings
        {
            ContractResolver = new Fields(),
            PreserveReferencesHandling = PreserveReferencesHandling.Objects,
            TypeNameHandling = TypeNameHandling.Auto,
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            MaxDepth = null,
            Converters = { new Content() },
        };

        /// <summary>A serializer of its own for each write and read, whose reference ids start at 1.</summary>
        static JsonSerializer Serializer() => JsonSerializer.Create(settings);

        internal static void Write(string path, FarmState state)
        {
            using (var writer = new StreamWriter(path + ".new"))
                Serializer().Serialize(writer, state);
            System.IO.File.Move(path + ".new", path, true);
        }

        /// <summary>Reads the file into the dictionaries of the state.</summary>
        internal static void Read(string path, FarmState state)
        {
            using var reader = new JsonTextReader(new StreamReader(path));
            Serializer().Populate(reader, state);
        }

        /// <summary>
        /// Every instance field of the stand-in's own types, an object and not the collection it enumerates; not the
        /// context an object is bound to, the error of a placeholder or the callback of a folder to make.
        /// </summary>
        class Fields : DefaultContractResolver
        {
            static bool Own(Type type) => type.IsClass && type.Assembly == typeof(Site).Assembly && (type.Namespace ?? "").StartsWith("Microsoft.");

            protected override JsonContract CreateContract(Type objectType) => Own(objectType) ? CreateObjectContract(objectType) : base.CreateContract(objectType);

            protected override List<MemberInfo> GetSerializableMembers(Type objectType)
            {
                if (!Own(objectType))
                    return base.GetSerializableMembers(objectType);
                var fields = new List<MemberInfo>();
                for (var type = objectType; type != null && type != typeof(object); type = type.BaseType)
                    foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (!typeof(ClientRuntimeContext).IsAssignableFrom(field.FieldType) && !typeof(Exception).IsAssignableFrom(field.FieldType) && !typeof(Delegate).IsAssignableFrom(field.FieldType))
                            fields.Add(field);
                return fields;
            }

            /// <summary>A field is replaced by what was written, but a dictionary is filled in place (it keeps its comparer).</summary>
            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var property = base.CreateProperty(member, memberSerialization);
                if (member is FieldInfo field && Own(field.DeclaringType))
                {
                    property.PropertyName = field.Name.StartsWith("<") ? field.Name.Substring(1, field.Name.IndexOf('>') - 1) : field.Name;
                    property.Readable = property.Writable = true;
                    property.ValueProvider = new ReflectionValueProvider(field);
                    property.ObjectCreationHandling = typeof(IDictionary).IsAssignableFrom(field.FieldType) ? ObjectCreationHandling.Reuse : ObjectCreationHandling.Replace;
                }
                return property;
            }

            protected override JsonDictionaryContract CreateDictionaryContract(Type objectType)
            {
                var contract = base.CreateDictionaryContract(objectType);
                if (contract.DictionaryValueType == typeof(object))
                    contract.ItemConverter = new Typed();
                return contract;
            }
        }

        /// <summary>A value kept as object (an item's field, a property, a tenant setting): written with its type, read back as that type.</summary>
        class Typed : JsonConverter
        {
            public override bool CanConvert(Type objectType) => true;

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                writer.WriteStartArray();
                writer.WriteValue(value.GetType().FullName + ", " + value.GetType().Assembly.GetName().Name);
                serializer.Serialize(writer, value);
                writer.WriteEndArray();
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                if (reader.TokenType == JsonToken.Null)
                    return null;
                var type = Type.GetType(reader.ReadAsString());
                reader.Read();
                var value = serializer.Deserialize(reader, type);
                reader.Read();
                return value;
            }
        }

        /// <summary>A file's content, as base64.</summary>
        class Content : JsonConverter<MemoryStream>
        {
            public override void WriteJson(JsonWriter writer, MemoryStream value, JsonSerializer serializer) => writer.WriteValue(value.ToArray());

            public override MemoryStream ReadJson(JsonReader reader, Type objectType, MemoryStream existingValue, bool hasExistingValue, JsonSerializer serializer)
            {
                if (reader.TokenType == JsonToken.Null)
                    return null;
                var content = new MemoryStream();
                content.Write(Convert.FromBase64String((string)reader.Value));
                return content;
            }
        }
    }
}
