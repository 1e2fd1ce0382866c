/*
 * Generates C# source text from reflected property lists for developer use, and also holds a
 * password generator. The three persistent-class builders walk a type's public properties, or a
 * name-to-type dictionary. Each builds the text of a class with virtual properties, a copy
 * constructor and a ClassMapping subclass with one Property line per property. The two Exchange
 * variants first pass each type through GetDisplayName and a first-match chain of name checks,
 * which turns it into a storable type plus subtype and format labels. The class builders all read
 * the shared static propertyNameStartWithSmall flag, and they log their output through Log.Info
 * before returning it. The nested RandomPasswordGenerator turns a settings dictionary into either
 * a word passphrase or a character password, drawing every random choice from
 * RandomNumberGenerator.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using ZalmeVan.Essentials.Core;
using Zalmevan.Common.Extensions;
using CrypticWizard.RandomWordGenerator;
using Newtonsoft.Json;

// ReSharper disable All
namespace Zalmevan.Common.Utils
{
    /// <summary>
    /// Holds only static helpers; the one static field is shared by every caller in the process.
    /// </summary>
    public class DeveloperUtil
    {
        /// <summary>
        /// Shared by all three class builders and never reset by them. When it is true, generated
        /// member names go through FirstCharacterToLower, while copy lines still read the source by
        /// the original property name.
        /// </summary>
        public static bool propertyNameStartWithSmall = false;

        /// <summary>
        /// Builds a class that mirrors type's public properties and keeps their declared type
        /// names. It adds a copy constructor taking type and a mapping class with one Property line
        /// per property. A null persistentClassName reuses type.Name.
        /// </summary>
        public static string GeneratePersistantClass(Type type, bool excludeParentProps = false,
            string persistentClassName = null, List<string> excludedPropList = null)
        {
            var className = "Undefined";
            var properties = "";
            var mapping = "";
            var propertyNames = "\n";
            var assignValues = "";

            try
            {
                className = (persistentClassName == null) ? type.Name : persistentClassName;

                // DeclaredOnly keeps only the public instance properties declared on type itself;
                // the plain GetProperties() call also returns inherited and static public
                // properties.
                var propInfos = excludeParentProps
                    ? type.GetProperties(BindingFlags.Public | BindingFlags.Instance |
                                         BindingFlags.DeclaredOnly)
                    : type.GetProperties();

                foreach (var p in propInfos)
                {
                    // Exclusion matches the original property name, before any lowering, and
                    // compares case-sensitively.
                    if (excludedPropList != null && excludedPropList.Contains(p.Name))
                    {
                        continue;
                    }

                    var propertyName = propertyNameStartWithSmall ? p.Name.FirstCharacterToLower() : p.Name;
                    propertyNames = propertyNames + propertyName + "\n";
                    // The accumulators grow in step, so class body, copy lines and mapping lines
                    // all list the properties in reflection order.
                    assignValues += $"            {propertyName} = source.{p.Name};\n";
                    // PropertyType.Name is used raw, so List<int> appears as List`1 and int? as
                    // Nullable`1; the Exchange variants use GetDisplayName instead.
                    properties = properties +
                                 $"        public virtual {p.PropertyType.Name} {propertyName} {{ get; set; }}\n";
                    mapping = mapping + "           Property(x => x." + propertyName + ");\n";
                }

                // Braces are doubled because the template is an interpolated verbatim string. The
                // Equals and GetHashCode members are emitted inside a block comment, so the
                // generated class keeps default equality.
                var persistentClass =
                    $@"
public class {className}
    {{
{properties}
        public {className}() {{ }}


        public {className}({type.Name} source)
        {{
{assignValues}        }}

        /*public override bool Equals(object obj)
        {{
            if (obj == null)
                return false;
            var casted = ({className})obj;
            if (sampleProp == casted.sampleProp)
                return true;
            return false;
        }}

        public override int GetHashCode()
        {{
            return ('').GetHashCode();
        }}*/
    }}

    public class {className}Map : ClassMapping<{className}>
    {{
        public {className}Map()
        {{
{mapping}
        }}
    }}";
                // Both the class text and the newline-separated list of chosen member names are
                // logged, but only the class text is returned.
                Log.Info(persistentClass);
                Log.Info(propertyNames);
                return persistentClass;
            }
            catch (Exception ex)
            {
                // Any failure is logged, and a fixed message is returned in place of code, so a
                // caller can only detect failure by comparing the string.
                Log.Exception(ex);
                return "Error while generating persistent class";
            }
        }

        /// <summary>
        /// Works like GeneratePersistantClass, but each property type is rewritten into a storable
        /// type such as long, int or string by a first-match chain of name checks. Multi-valued
        /// results get a wider mapping length, and a tab-separated label table is logged.
        /// objectRootNamespace only feeds the enum subtype label.
        /// </summary>
        public static string GeneratePersistantClassExchange(Type type, bool excludeParentProps = false,
            string persistentClassName = null, List<string> excludedPropList = null,
            string objectRootNamespace = "Zalmevan.Office365.Azure.Msol")
        {
            var className = "Undefined";
            var properties = "";
            var mapping = "";
            var dropdown_format = "";
            var dropdown_subtype = "";
            var propertyNames = "\n";
            var dropDown_subtype = "\n";
            var dropDown_format = "\n";
            var dropDown_type = "\n";
            var allInfo = "\n";
            var assignValues = "";

            try
            {
                className = (persistentClassName == null) ? type.Name : persistentClassName;

                var propInfos = excludeParentProps
                    ? type.GetProperties(BindingFlags.Public | BindingFlags.Instance |
                                         BindingFlags.DeclaredOnly)
                    : type.GetProperties();

                foreach (var p in propInfos)
                {
                    if (excludedPropList != null && excludedPropList.Contains(p.Name))
                    {
                        continue;
                    }

                    var propertyName = propertyNameStartWithSmall ? p.Name.FirstCharacterToLower() : p.Name;
                    // GetDisplayName yields names such as Int32?, List<String> or Int32[]. Every
                    // later test works on this text, so the order of the else-if chain decides
                    // which label a type gets.
                    var dropdown = GetDisplayName(p.PropertyType);
                    var format_ = dropdown;
                    dropdown_subtype = "";
                    // Format flags start from the raw name: Nullable for a ? and MultiValue when
                    // the name holds MultiValued. format_ keeps that raw name for the log table
                    // even after dropdown is rewritten.
                    var dropdown_format_ = dropdown.Contains("?") ? "Nullable " : "";
                    dropdown_format_ += dropdown.Contains("MultiValued") ? "MultiValue " : "";
                    var subtype = "";
                    var enumType = "";
                    var salesforce = "";
                    var isMultivalued = dropdown.Contains("MultiValued");

                    // These two names are tested before the generic and nullable checks, so a
                    // nullable or generic name containing either of them is still stored as long.
                    if (dropdown.Contains("ByteQuantifiedSize"))
                    {
                        dropdown = "long";
                        dropdown_subtype = "ByteQuantifiedSize";
                    }
                    else if (dropdown.Contains("EnhancedTimeSpan"))
                    {
                        dropdown = "long";
                        dropdown_subtype = "EnhancedTimeSpan";
                    }
                    else if (dropdown.Contains("ObjectId"))
                    {
                        dropdown = "String";
                    }
                    else if (dropdown.Contains("<"))
                    {
                        // Any generic name becomes a string labelled JsonArray. A name like
                        // MultiValuedProperty<String> already got MultiValue above, and the inner
                        // Contains check keeps it from being added twice.
                        dropdown_format_ += dropdown.Contains("<") && !dropdown_format_.Contains("MultiValue")
                            ? "MultiValue "
                            : "";
                        dropdown = "string";
                        dropdown_subtype = "JsonArray";
                        isMultivalued = true;
                    }
                    else if (p.PropertyType.IsEnum ||
                             (dropdown.Contains("?") && Nullable.GetUnderlyingType(p.PropertyType).IsEnum))
                    {
                        // This branch is reached for an enum or a nullable enum. The nullable case
                        // unwraps to the enum type before its names, values and Flags attribute
                        // are read.
                        var enumPropertyType =
                            dropdown.Contains("?")
                                ? Nullable.GetUnderlyingType(p.PropertyType)
                                : p.PropertyType;
                        var isFlags = enumPropertyType.IsDefined(typeof(FlagsAttribute), false);
                        enumType = enumPropertyType.Name;
                        dropdown_format_ += isFlags ? "Flag " : "Enum ";
                        var generateEnum = isFlags ? "\n[Flags]" : "\n";
                        generateEnum += "\npublic enum " + enumType + "\n{";
                        // Each member is written with its numeric value through the D format,
                        // giving a declaration such as "Low = 0," ready to paste.
                        foreach (string name in Enum.GetNames(enumPropertyType))
                        {
                            generateEnum +=
                                $"\n\t{name} = {Enum.Parse(enumPropertyType, name):D},";
                        }

                        // Drops the comma after the last member. An enum with no members has no
                        // comma, so LastIndexOf gives -1 and Remove throws into the outer catch.
                        generateEnum = generateEnum.Remove(generateEnum.LastIndexOf(",", StringComparison.Ordinal), 1);
                        generateEnum += "\n}\n";
                        Log.Info(generateEnum);
                        try
                        {
                            // Picks the storage type from the enum's range. Parsing long.MaxValue
                            // as text succeeds when the underlying type can hold it, as with a
                            // long-based enum, which gives long. An int-based enum throws an
                            // overflow and falls to int.
                            Enum.Parse(enumPropertyType, long.MaxValue.ToString());
                            dropdown = "long";
                        }
                        catch
                        {
                            dropdown = "int";
                        }

                        // Flags enums get bit-mask labels sized by the storage type just chosen:
                        // int gives bit-mask-int and Flag32, and long gives bit-mask-long and
                        // Flag64. Other enums get ps-enums and Enum.
                        subtype = isFlags ? dropdown.Equals("int") ? "bit-mask-int" : "bit-mask-long" : "ps-enums";
                        dropdown_subtype = isFlags ? dropdown.Equals("int") ? "Flag32" : "Flag64" : "Enum";
                        // The Replace keeps the length the same (9 characters each way) but hides
                        // the first dot, so IndexOf finds the dot after the second segment. For
                        // example, "Zalmevan.Office365.Azure.Msol" gives index 18 and the assembly
                        // part "Zalmevan.Office365". A namespace with no second dot gives -1, and
                        // Substring then throws into the outer catch.
                        dropdown_subtype =
                            $"{dropdown_subtype}:{objectRootNamespace}.Data.{enumType}, {objectRootNamespace.Substring(0, objectRootNamespace.Replace("Zalmevan.", "Zalmevan1").IndexOf("."))}";
                        // The same label is written into the salesforce column of the log table.
                        salesforce = dropdown_subtype;
                    }
                    else if (dropdown.Contains("?"))
                    {
                        // A nullable primitive keeps its display name as subtype and drops the ?.
                        // Int32? is stored as Int32, while any nullable whose name contains bool,
                        // such as Boolean?, is stored as int.
                        dropdown_subtype = dropdown;
                        dropdown = dropdown.ToLower().Contains("bool") ? "int" : dropdown.Replace("?", "");
                    }
                    else if (!p.PropertyType.Name.ToLower()
                                 .EqualsAnyOf("string", "int", "long", "boolean", "bool", "int32", "int32", "int64",
                                     "double", "guid"))
                    {
                        // Any other type is tested by its lowercased reflection name, so DateTime,
                        // which gives datetime, lands here. It is stored as a JSON object string
                        // and treated as multi-valued.
                        dropdown = "string";
                        dropdown_subtype = "JsonObject";
                        isMultivalued = true;
                        dropdown_format_ += !dropdown_format_.Contains("MultiValue") ? "MultiValue " : "";
                    }
                    else if (p.PropertyType.Name.ToLower()
                        .EqualsAnyOf("int", "long", "boolean", "bool", "int32", "int32", "int64", "double", "guid"))
                    {
                        // Primitives other than string keep their name as subtype. String passes
                        // the list above but not this one, so its subtype stays empty.
                        dropdown_subtype = dropdown;
                    }

                    propertyNames = propertyNames + propertyName + "\n";
                    dropDown_type = dropDown_type + dropdown + "\n";
                    dropdown_format = dropdown_format + dropdown_format_ + "\n";
                    dropDown_subtype = dropDown_subtype + dropdown_subtype + "\n";
                    dropDown_format = dropDown_format + format_ + "\n";
                    // Writes one tab-separated log row per property. The enum columns stay empty
                    // for non-enum properties because they are declared fresh on each iteration.
                    allInfo +=
                        $"{propertyName}\t{dropdown_subtype}\t\t\t{enumType}\t{subtype}\t{salesforce}\t{format_}\t{dropdown_format_}\n";
                    assignValues += $"            {propertyName} = source.{p.Name};\n";
                    properties = properties +
                                 $"        public virtual {dropdown} {propertyName} {{ get; set; }}\n";
                    // Multi-valued properties, which are stored as JSON text, get a mapping length
                    // one past SqlClientDriver.MaxSizeForLengthLimitedString; all others get a
                    // bare Property line.
                    var length = isMultivalued
                        ? ", mapping => { mapping.Length(SqlClientDriver.MaxSizeForLengthLimitedString + 1); }"
                        : "";
                    mapping = mapping + "           Property(x => x." + propertyName + length + ");\n";
                }

                var persistentClass =
                    $@"
public class {className}
    {{
{properties}
        public {className}() {{ }}


        public {className}({type.Name} source)
        {{
{assignValues}        }}

        /*public override bool Equals(object obj)
        {{
            if (obj == null)
                return false;
            var casted = ({className})obj;
            if (sampleProp == casted.sampleProp)
                return true;
            return false;
        }}

        public override int GetHashCode()
        {{
            return ('').GetHashCode();
        }}*/
    }}

    public class {className}Map : ClassMapping<{className}>
    {{
        public {className}Map()
        {{
{mapping}
        }}
    }}";
                Log.Info(persistentClass);
                // Only the class text is returned; the label table goes to the log alone.
                Log.Info("\n....\n\nAllInfo\n---\n" + allInfo);
                return persistentClass;
            }
            catch (Exception ex)
            {
                // Failures from the enum and namespace steps above also end here, with the same
                // fixed message as GeneratePersistantClass.
                Log.Exception(ex);
                return "Error while generating persistent class";
            }
        }

        /// <summary>
        /// Runs the same pipeline as GeneratePersistantClassExchange, but properties come from a
        /// name-to-type dictionary in its enumeration order. There is no exclusion list or root
        /// namespace, and the class name must be passed.
        /// </summary>
        public static string GeneratePersistantClassExchange2(string persistentClassName,
            Dictionary<string, Type> propInfos)
        {
            var className = "Undefined";
            var properties = "";
            var mapping = "";
            var dropdown_format = "";
            var dropdown_subtype = "";
            var propertyNames = "\n";
            var dropDown_subtype = "\n";
            var dropDown_format = "\n";
            var dropDown_type = "\n";
            var allInfo = "\n";
            var assignValues = "";

            try
            {
                className = persistentClassName;

                foreach (var p in propInfos)
                {
                    var propertyName = propertyNameStartWithSmall ? p.Key.FirstCharacterToLower() : p.Key;
                    // Tests here run on the display name rather than the reflected name; for a
                    // plain non-generic type the two texts are identical.
                    var dropdown = GetDisplayName(p.Value);
                    var format_ = dropdown;
                    dropdown_subtype = "";
                    var dropdown_format_ = dropdown.Contains("?") ? "Nullable " : "";
                    dropdown_format_ += dropdown.Contains("MultiValued") ? "MultiValue " : "";
                    var isMultivalued = dropdown.Contains("MultiValued");

                    if (dropdown.Contains("ByteQuantifiedSize"))
                    {
                        dropdown = "long";
                        dropdown_subtype = "ByteQuantifiedSize";
                    }
                    else if (dropdown.Contains("EnhancedTimeSpan"))
                    {
                        dropdown = "long";
                        dropdown_subtype = "EnhancedTimeSpan";
                    }
                    else if (dropdown.Contains("ObjectId"))
                    {
                        dropdown = "String";
                    }
                    else if (dropdown.Contains("<"))
                    {
                        dropdown_format_ += dropdown.Contains("<") && !dropdown_format_.Contains("MultiValue")
                            ? "MultiValue "
                            : "";
                        dropdown = "string";
                        dropdown_subtype = "JsonArray";
                        isMultivalued = true;
                    }
                    else if (p.Value.IsEnum)
                    {
                        // This enum branch only chooses int or long by range, uses that type as
                        // subtype and adds a Flag or Enum label; no enum declaration is logged. A
                        // nullable enum is not IsEnum and falls to the nullable branch below.
                        try
                        {
                            Enum.Parse(p.Value, long.MaxValue.ToString());
                            dropdown = "long";
                        }
                        catch
                        {
                            dropdown = "int";
                        }

                        dropdown_subtype = dropdown;
                        dropdown_format_ += p.Value.IsDefined(typeof(FlagsAttribute), false) ? "Flag " : "Enum ";
                    }
                    else if (dropdown.Contains("?"))
                    {
                        dropdown_subtype = dropdown;
                        dropdown = dropdown.ToLower().Contains("bool") ? "int" : dropdown.Replace("?", "");
                    }
                    else if (!dropdown.ToLower()
                                 .EqualsAnyOf("string", "int", "long", "boolean", "bool", "int32", "int32", "int64",
                                     "double", "guid"))
                    {
                        dropdown = "string";
                        dropdown_subtype = "JsonObject";
                        isMultivalued = true;
                        dropdown_format_ += !dropdown_format_.Contains("MultiValue") ? "MultiValue " : "";
                    }
                    else if (dropdown.ToLower()
                        .EqualsAnyOf("int", "long", "boolean", "bool", "int32", "int32", "int64", "double", "guid"))
                    {
                        dropdown_subtype = dropdown;
                    }

                    propertyNames = propertyNames + propertyName + "\n";
                    dropDown_type = dropDown_type + dropdown + "\n";
                    dropdown_format = dropdown_format + dropdown_format_ + "\n";
                    dropDown_subtype = dropDown_subtype + dropdown_subtype + "\n";
                    dropDown_format = dropDown_format + format_ + "\n";
                    // This log row has five columns: name, display name, stored type, subtype and
                    // format flags.
                    allInfo += $"{propertyName}\t{format_}\t{dropdown}\t{dropdown_subtype}\t{dropdown_format_}\n";
                    // The copy line reads source by the dictionary key, not by the possibly
                    // lowered member name.
                    assignValues += $"            {propertyName} = source.{p.Key};\n";
                    properties = properties +
                                 $"        public virtual {dropdown} {propertyName} {{ get; set; }}\n";
                    var length = isMultivalued
                        ? ", mapping => { mapping.Length(SqlClientDriver.MaxSizeForLengthLimitedString + 1); }"
                        : "";
                    mapping = mapping + "           Property(x => x." + propertyName + length + ");\n";
                }

                var persistentClass =
                    $@"
public class {className}
    {{
{properties}
        public {className}() {{ }}


        public {className}({className} source)
        {{
{assignValues}        }}

        /*public override bool Equals(object obj)
        {{
            if (obj == null)
                return false;
            var casted = ({className})obj;
            if (sampleProp == casted.sampleProp)
                return true;
            return false;
        }}

        public override int GetHashCode()
        {{
            return ('').GetHashCode();
        }}*/
    }}

    public class {className}Map : ClassMapping<{className}>
    {{
        public {className}Map()
        {{
{mapping}
        }}
    }}";
                Log.Info(persistentClass);
                Log.Info("\n....\n\nAllInfo\n---\n" + allInfo);
                return persistentClass;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return "Error while generating persistent class";
            }
        }

        /// <summary>
        /// Renders a type name close to C# syntax by recursing into type arguments. Nullable is
        /// tested first so it prints as Int32? rather than Nullable&lt;Int32&gt;. Removing from the
        /// backtick strips the arity, so Dictionary&lt;string, List&lt;int&gt;&gt; gives
        /// Dictionary&lt;String,List&lt;Int32&gt;&gt;. int[,] gives Int32[,], since rank 2 adds one
        /// comma.
        /// </summary>
        public static string GetDisplayName(Type t)
        {
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Nullable<>))
                return GetDisplayName(t.GetGenericArguments()[0]) + "?";
            if (t.IsGenericType)
                return t.Name.Remove(t.Name.IndexOf('`')) + "<" +
                       string.Join(",", t.GetGenericArguments().Select(GetDisplayName)) + ">";
            if (t.IsArray)
                return GetDisplayName(t.GetElementType()) + "[" + new string(',', t.GetArrayRank() - 1) + "]";
            return t.Name;
        }

        /// <summary>
        /// Builds one lambda per public property for an Include call and ignores
        /// propertyNameStartWithSmall. The full w =&gt; w.Include(...) text is only logged. The
        /// return value is the bare list: a leading newline, then lines such as "x =&gt; x.Id," and
        /// "x =&gt; x.Name," each ending with a comma.
        /// </summary>
        public static string GenerateLamdaExpressionForAllProperties(Type type, bool excludeParentProps = false,
            string lamdaVariable = "x", List<string> excludedPropList = null)
        {
            var className = "Undefined";
            var properties = "";
            var mapping = "";
            var propertyNames = "\n";
            var propertyNames1 = "";

            try
            {
                var propInfos = excludeParentProps
                    ? type.GetProperties(BindingFlags.Public | BindingFlags.Instance |
                                         BindingFlags.DeclaredOnly)
                    : type.GetProperties();
                foreach (var p in propInfos)
                {
                    var propertyName = p.Name;
                    if (excludedPropList != null && excludedPropList.Contains(propertyName))
                    {
                        continue;
                    }

                    propertyNames = propertyNames + lamdaVariable + " => " + lamdaVariable + "." + propertyName +
                                    ",\n";
                }

                var lamdaExp = $"w => w.Include(\n{propertyNames}\n)";
                Log.Info(lamdaExp);
                return propertyNames;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return "Error while generating lamda expression";
            }
        }

        /// <summary>
        /// Lists the public property names two types share, compared case-sensitively. Intersect
        /// keeps typeA's order and drops repeats before the list goes through ToJsonString.
        /// </summary>
        public static string PrintCommonProps(Type typeA, Type typeB)
        {
            List<string> nameA = typeA.GetProperties().Select(s => s.Name).ToList();
            List<string> nameB = typeB.GetProperties().Select(s => s.Name).ToList();
            IEnumerable<string> common = nameA.Intersect(nameB);
            string common2 = common.ToJsonString(true);
            return common2;
        }

        /// <summary>
        /// Generates passwords from a nested settings object; every random pick in it uses
        /// RandomNumberGenerator.
        /// </summary>
        public class RandomPasswordGenerator
        {
            /// <summary>
            /// Reads length, defaultOptions and autoGenerateSettings, which are all required, plus
            /// the optional enablePassPhrase. It then builds a passphrase or a character password.
            /// A missing key or rejected setting is logged, and a fixed error message is returned
            /// in the password's place.
            /// </summary>
            public static string GeneratePassword(Dictionary<string, object> passwordSettings)
            {
                try
                {
                    // The round trip through JSON turns nested option objects into JSON tokens
                    // reached by dynamic indexing. A lookup such as
                    // defaultOptions["isNumbers"]["isChecked"] is therefore only checked at run
                    // time.
                    Dictionary<string, dynamic> options = JsonConvert.DeserializeObject<Dictionary<string, dynamic>>(
                        passwordSettings.ToJsonString(false));
                    long length = options["length"];
                    var defaultOptions = options["defaultOptions"];
                    var autoGenerateSettings = options["autoGenerateSettings"];

                    // When enablePassPhrase is absent, character mode is used.
                    bool enablePassPhrase = options.ContainsKey("enablePassPhrase") ? Convert.ToBoolean(options["enablePassPhrase"]) : false;

                    // Character sets
                    string digits = "0123456789";
                    string symbols = "!@#$%^&*()-_=+[]{}|;:'\",.<>?/";
                    string lowercase = "abcdefghijklmnopqrstuvwxyz";
                    string uppercase = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
                    string easyUppercase = "ABCDEFGHJKLMNPQRSTUVWXYZ";
                    string easyLowercase = "abcdefghjkmnpqrstuvwxyz";
                    string easyDigits = "23456789";

                    string password = "";

                    if (enablePassPhrase)
                    {
                        // In passphrase mode length counts words, not characters.
                        var wordCount = length;
                        bool capitalizeFirstCharacter = defaultOptions["capitalizeFirstChar"]["isChecked"];
                        bool includeNumber = defaultOptions["includeNumber"]["isChecked"];
                        bool separator = defaultOptions["separator"]["isChecked"];
                        string separatorValue = defaultOptions["separator"]["value"] ?? "";
                        List<string> partOfSpeeches = new List<string>();

                        var wordGenerator = new WordGenerator();
                        WordGenerator.PartOfSpeech[] pos =
                        {
                            WordGenerator.PartOfSpeech.verb,
                            WordGenerator.PartOfSpeech.noun,
                            WordGenerator.PartOfSpeech.prefix,
                            WordGenerator.PartOfSpeech.suffix
                        };

                        for (int i = 0; i < wordCount; i++)
                        {
                            // Each word draws one of the four parts of speech uniformly.
                            var pos_ = pos[RandomNumberGenerator.GetInt32(pos.Length)];
                            var word = wordGenerator.GetWord(pos_);
                            if (capitalizeFirstCharacter && !string.IsNullOrEmpty(word))
                            {
                                word = char.ToUpper(word[0]) + word.Substring(1);
                            }
                            if (includeNumber)
                            {
                                // One digit from 0 to 9 is appended per word after capitalization.
                                // For example, three words with separator "-" give the shape
                                // Word1-Word7-Word3.
                                word += RandomNumberGenerator.GetInt32(0, 10).ToString();
                            }

                            partOfSpeeches.Add(word);
                        }

                        if (separator)
                        {
                            password = string.Join(separatorValue, partOfSpeeches);
                        }
                        else
                        {
                            password = string.Concat(partOfSpeeches);
                        }
                    }
                    else
                    {
                        // In character mode only defaultOptions chooses the character sets;
                        // autoGenerateSettings holds the rules applied to them.
                        bool includeNumbers = defaultOptions["isNumbers"]["isChecked"];
                        bool includeSymbols = defaultOptions["isSymbols"]["isChecked"];
                        bool includeLowercase = defaultOptions["isLowercase"]["isChecked"];
                        bool includeUppercase = defaultOptions["isUppercase"]["isChecked"];
                        bool excludeDuplicates =
                            autoGenerateSettings["isExcludeDuplicates"]["isChecked"];
                        bool avoidSequential =
                            autoGenerateSettings["isAvoidSequential"]["isChecked"];
                        bool easyToRead =
                            autoGenerateSettings["isEasyToRead"]["isChecked"];

                        bool beginWith = autoGenerateSettings["isBeginWith"]["isChecked"];
                        bool customSymbols =
                            autoGenerateSettings["isCustomSymbol"]["isChecked"];
                        // A value is read only when its flag is on, so a disabled option may leave
                        // out its value.
                        string beginWithValue = beginWith
                            ? autoGenerateSettings["isBeginWith"]["value"]
                            : "";
                        string customSymbolsValue = customSymbols
                            ? autoGenerateSettings["isCustomSymbol"]["value"]
                            : "";

                        StringBuilder validChars = new StringBuilder();
                        List<char> mandatoryChars = new List<char>();

                        // Each chosen set is added to the pool and also supplies one mandatory
                        // character, so the result holds at least one character from every chosen
                        // set. The easy sets leave out look-alikes such as I, O, l, 0 and 1.
                        if (includeNumbers)
                        {
                            string selectedSet = easyToRead ? easyDigits : digits;
                            validChars.Append(selectedSet);
                            mandatoryChars.Add(GetRandomCharacter(selectedSet));
                        }

                        if (includeSymbols)
                        {
                            // Custom symbols replace the default symbols rather than adding to
                            // them, and an empty custom list throws.
                            string selectedSet = customSymbols ? customSymbolsValue : symbols;
                            if (selectedSet.Length == 0) throw new Exception("Custom symbols enabled but no symbols provided.");
                            validChars.Append(selectedSet);
                            mandatoryChars.Add(GetRandomCharacter(selectedSet));
                        }

                        if (includeLowercase)
                        {
                            string selectedSet = easyToRead ? easyLowercase : lowercase;
                            validChars.Append(selectedSet);
                            mandatoryChars.Add(GetRandomCharacter(selectedSet));
                        }

                        if (includeUppercase)
                        {
                            string selectedSet = easyToRead ? easyUppercase : uppercase;
                            validChars.Append(selectedSet);
                            mandatoryChars.Add(GetRandomCharacter(selectedSet));
                        }

                        if (validChars.Length == 0) throw new Exception("No character set selected!");
                        // With duplicates excluded, the pool must be at least as long as the
                        // password; the check counts pool characters, not distinct ones.
                        if (excludeDuplicates && length > validChars.Length) throw new Exception("Cannot generate unique password with given constraints.");
                        
                        
                        HashSet<char> usedChars = new HashSet<char>();
                        List<char> passwordChars = new List<char>();

                        // The begin-with text goes first and counts toward length, but it is not
                        // recorded in usedChars, so generated characters may repeat it. For
                        // example, length 8 with prefix "ab" and all four sets gives 6 characters
                        // before the loop, which then adds 2. If the prefix plus the mandatory
                        // characters exceed length, the password comes out longer.
                        passwordChars.AddRange(beginWithValue);
                        foreach (var mandatoryChar in mandatoryChars)
                        {
                            passwordChars.Add(mandatoryChar);
                            usedChars.Add(mandatoryChar);
                        }

                        // distinctValidCharCount feeds the escape condition of the sequence check
                        // below.
                        int distinctValidCharCount = validChars.ToString().Distinct().Count();

                        while (passwordChars.Count < length)
                        {
                            // Draws by pool position, so a character present in two chosen sets is
                            // drawn more often.
                            char newChar = validChars[RandomNumberGenerator.GetInt32(validChars.Length)];

                            // A duplicate draw is discarded and drawn again without adding
                            // anything.
                            if (excludeDuplicates && usedChars.Contains(newChar))
                                continue;

                            // Two earlier characters are needed before a run of three can form.
                            // When only one unused character is left, it is taken as is; the
                            // shuffle below keeps runs out of the result.
                            if (avoidSequential && passwordChars.Count > 1 &&
                                !(excludeDuplicates && usedChars.Count >= distinctValidCharCount - 1))
                            {
                                if (IsSequentialRun(passwordChars[passwordChars.Count - 2], passwordChars[passwordChars.Count - 1], newChar))
                                    continue;
                            }

                            passwordChars.Add(newChar);
                            usedChars.Add(newChar);
                        }

                        // Only the part after the prefix is shuffled, by sorting on random keys;
                        // this also moves the mandatory characters off their fixed front
                        // positions. With avoidSequential set, it is reshuffled until
                        // HasSequentialRun finds no run of three in it.
                        var rest = passwordChars.Skip(beginWithValue.Length).OrderBy(_ => RandomNumberGenerator.GetInt32(int.MaxValue)).ToList();
                        while (avoidSequential && HasSequentialRun(rest))
                            rest = rest.OrderBy(_ => RandomNumberGenerator.GetInt32(int.MaxValue)).ToList();
                        // The prefix is put back unchanged in front of the shuffled rest.
                        passwordChars = passwordChars.Take(beginWithValue.Length).ToList();
                        passwordChars.AddRange(rest);
                        password = new string(passwordChars.ToArray());
                    }

                    return password;
                }
                catch (Exception e)
                {
                    Log.Exception(e);
                    return "Error thrown while generating random password";
                }
            }

            /// <summary>
            /// Picks uniformly from the set; the set must be non-empty, because GetInt32 throws for
            /// a bound of zero.
            /// </summary>
            private static char GetRandomCharacter(string charSet)
            {
                return charSet[RandomNumberGenerator.GetInt32(charSet.Length)];
            }

            /// <summary>
            /// Scans every window of three adjacent characters; a list shorter than three returns
            /// false.
            /// </summary>
            private static bool HasSequentialRun(List<char> chars)
            {
                for (int i = 2; i < chars.Count; i++)
                {
                    if (IsSequentialRun(chars[i - 2], chars[i - 1], chars[i]))
                        return true;
                }

                return false;
            }

            /// <summary>
            /// Compares character codes, so a run is three consecutive codes going up or down, such
            /// as abc or 321. Adjacent symbols such as ( ) * also count, because their codes are
            /// consecutive.
            /// </summary>
            private static bool IsSequentialRun(char first, char second, char third)
            {
                return (third == second + 1 && second == first + 1) ||
                       (third == second - 1 && second == first - 1);
            }
        }
    }
}
