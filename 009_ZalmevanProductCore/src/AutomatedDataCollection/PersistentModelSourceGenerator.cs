/*
 * Builds C# source text for a dynamically defined persistent model from a ViewInfo: an entity
 * class and an NHibernate ClassMapping class for it, wrapped in the dynamic-classes namespace. The
 * Generate methods check the id properties and then call NameSpaceCode, which concatenates
 * BaseClassCode and MapperClassCode. BaseClassCode emits virtual properties, an optional base type
 * from CheckAndIncludeInheritance and, for composite ids, Equals and GetHashCode. MapperClassCode
 * emits the table, id and per-property mappings, with PropertyMappingCode choosing the column
 * types.
 */
using System.Linq;
using Zalmevan.Common;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AutomatedDataCollection;
using System;
using System.Collections.Generic;
using System.Text;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.Common.Extensions;

namespace Zalmevan.ProductCore.AutomatedDataCollection{

    public class PersistentModelSourceGenerator{
        private ViewInfo viewInfo;

        /// <summary>
        /// Holds the text last returned by GenerateCurrentSourceCode or
        /// GenerateCurrentSourceCodeWithoutHeader.
        /// </summary>
        private string CurrentSource = "";

        public PersistentModelSourceGenerator(ViewInfo viewInfo){
            this.viewInfo = viewInfo;
        }

        public string NameSpaceCode(){
            var message = new StringBuilder();
            AppendTextWithLineBreakAboveAndBelow(message, "/* namespace code begins here */");
            AppendTextWithLineBreakAboveAndBelow(message, "namespace "+ Constants.DynamicClassesNamespace + "{ "  + BaseClassCode() + MapperClassCode() + "}" );
          
            return message.ToString();
        }

        /// <summary>
        /// Every fragment is framed by newlines, so adjacent fragments never share a line.
        /// </summary>
        public void AppendTextWithLineBreakAboveAndBelow(StringBuilder stringBuilder, string textToBeAppended){
            stringBuilder.Append("\n");
            stringBuilder.Append(textToBeAppended);
            stringBuilder.Append("\n");
        }
       
        /// <summary>
        /// Interfaces in TypeToInherit are skipped. A single class gives " : " plus its full name;
        /// for example, [IFoo, Bar] gives " : " followed by Bar's full name. No class, or more than
        /// one class (which is also logged), gives an empty string, so the generated class has no
        /// base.
        /// </summary>
        public string CheckAndIncludeInheritance(){
            var inheritanceDetailBuilder = new StringBuilder();
            if( viewInfo.TypeToInherit.Count > 0 ){
                inheritanceDetailBuilder.Append(" : ");
                bool flag = false;
                foreach(var inheritItem in viewInfo.TypeToInherit){  
                    if(!inheritItem.IsInterface){
                        if(!flag){
                            flag = true;
                            inheritanceDetailBuilder.Append(inheritItem.FullName);
                        }else{
                            Log.Warn("You are Trying to Inherit more than One class for " + viewInfo.persistentModelName);
                            return "";
                        }
                    }
                }
                return flag ? inheritanceDetailBuilder.ToString() : "";
            }
            else
                return "";
        }

        public string BaseClassCode(){
            var baseClassCode = new StringBuilder();
            var hasInheritance = new List<Type>();
            hasInheritance.AddRange( viewInfo.TypeToInherit.Where( item => !item.IsInterface ) );
            var interfaceProperties = new List<string>();
            // With exactly one base class, its property names are collected so the loops below
            // skip properties it already declares; otherwise nothing is skipped.
            if ( hasInheritance.Count == 1 ){
                interfaceProperties = hasInheritance.FirstOrDefault()?.GetProperties()?.Select( item => item.Name )?.ToList();
            }
            AppendTextWithLineBreakAboveAndBelow(baseClassCode, "public class "
                + PersistentModelInfo.GetClassNameFromPersistentModelFullName(viewInfo.persistentModelName)
                + CheckAndIncludeInheritance()
                + " { ");

            // Normal properties come first, then id properties, each named by GetPropertyName so
            // that an alias replaces the raw name.
            foreach(var item in viewInfo.normalPropertiesDetails.Values){
                if ( interfaceProperties.IsNullOrEmpty() || !interfaceProperties.Contains( item.GetPropertyName() ) )
                    AppendTextWithLineBreakAboveAndBelow(baseClassCode, "public virtual "+ item.propertyType  + " " + item.GetPropertyName() + "{get; set;}");
            }

            foreach(var item in viewInfo.idPropertiesDetails.Values){
                if ( interfaceProperties.IsNullOrEmpty() || !interfaceProperties.Contains( item.GetPropertyName() ) )
                    AppendTextWithLineBreakAboveAndBelow(baseClassCode, "public virtual "+ item.propertyType  + " " + item.GetPropertyName() + "{get; set;}");
            }
            // For ids [a, b] this emits a type check, a cast to the short class name, and return
            // this.a == casted.a && this.b == casted.b;
            if(viewInfo.idPropertiesDetails.Count > 1){ // adding Equals and Get hashcode method becuase we are doing composed id mapping
                AppendTextWithLineBreakAboveAndBelow(baseClassCode, "public override bool Equals(Object obj){");
                baseClassCode.Append("if(obj==null || obj.GetType() != typeof("+viewInfo.persistentModelName+")) return false;");
                AppendTextWithLineBreakAboveAndBelow(baseClassCode, "var casted = ("+ PersistentModelInfo.GetClassNameFromPersistentModelFullName(viewInfo.persistentModelName) + ")obj;");
                baseClassCode.Append("return ");
                int i = 0;
                foreach(var item in viewInfo.idPropertiesDetails.Keys){
                    baseClassCode.Append("this.{0} == casted.{0}".FormatWith(item));

                    // The last key closes the statement and the method; earlier keys are joined
                    // with &&.
                    if(i++ == (viewInfo.idPropertiesDetails.Count - 1)){
                        baseClassCode.Append(";\n}");
                    }
                    else
                        baseClassCode.Append(" && ");
                }
                baseClassCode.Append("\n\n");

                // For ids [a, b] this emits return (a+"|"+b).GetHashCode(); which is the same
                // scheme PersistentModelRelation uses.
                AppendTextWithLineBreakAboveAndBelow(baseClassCode, "public override int GetHashCode(){");
                baseClassCode.Append("return (");
                i = 0;                
                foreach(var item in viewInfo.idPropertiesDetails.Keys){
                    if(i++ == viewInfo.idPropertiesDetails.Count - 1)
                        baseClassCode.Append(item + ").GetHashCode();");
                    else
                        baseClassCode.Append(item + "+\"|\"+");
                }
                AppendTextWithLineBreakAboveAndBelow(baseClassCode, "}");

            }

            AppendTextWithLineBreakAboveAndBelow(baseClassCode, "}" );
            string htmlReferenceTable = baseClassCode.ToString();
            return htmlReferenceTable;
        }

        public string MapperClassCode(){
            // class <view-class-name>map : ClassMapping<viewInfo.persistentModelName>
            var mapperClassCode = new StringBuilder();

            mapperClassCode.Append("\n\n");

            // Names the mapping class after the entity's short class name with a "map" suffix.
            AppendTextWithLineBreakAboveAndBelow(mapperClassCode, " public class "
                                                                + PersistentModelInfo.GetClassNameFromPersistentModelFullName(viewInfo.persistentModelName)
                                                                + "map : ClassMapping<"+ PersistentModelInfo.GetClassNameFromPersistentModelFullName(viewInfo.persistentModelName) + "> {");
            AppendTextWithLineBreakAboveAndBelow(mapperClassCode, "public " + PersistentModelInfo.GetClassNameFromPersistentModelFullName(viewInfo.persistentModelName) + "map() { ");

            AppendTextWithLineBreakAboveAndBelow(mapperClassCode, "Table(\"" + viewInfo.tableName   + "\");");
            // Models backed by a database view get SchemaAction.None, so NHibernate schema tools
            // leave that object alone.
            if(viewInfo.isViewBasedPersistentModel)
                mapperClassCode.Append("\nSchemaAction(NHibernate.Mapping.ByCode.SchemaAction.None);\n");
            
            

            // A single id key maps with Id, using an Identity generator when
            // useGeneratorForIdProperty is set. Two or more keys map with ComposedId, which
            // matches the Equals and GetHashCode that BaseClassCode emits.
            if(viewInfo.idPropertiesDetails.Count == 1){
                mapperClassCode.Append("Id(x => x." + (viewInfo.idPropertiesDetails.Keys).First());
                if(viewInfo.useGeneratorForIdProperty) mapperClassCode.Append(",map => { map.Generator(Generators.Identity); }");
               
                mapperClassCode.Append(");");
            }
            else{ // The properties to map a composed-id
                mapperClassCode.Append("ComposedId(map =>{");
                foreach(var propertyName in viewInfo.idPropertiesDetails.Keys){
                    mapperClassCode.Append("map.Property(x => x." + propertyName + ");");
                }
                mapperClassCode.Append("}); ");
            }
            mapperClassCode.Append("\n");
            // Id properties are already mapped above, so only normal properties get Property
            // mappings here.
            foreach(var item in viewInfo.normalPropertiesDetails.Values){
                AppendTextWithLineBreakAboveAndBelow(mapperClassCode, PropertyMappingCode(item));
            }

            // Closes the constructor and the mapping class.
            mapperClassCode.Append(" } } ");
            return mapperClassCode.ToString();
        }

        /// <summary>
        /// The checks run in order and the first match wins. BitArray types use BitArrayUserType on
        /// a varbit column. Listed JSON types, or any type name containing both &lt; and &gt;, use
        /// JsonType on a json column. System.String without the varchar flag gets a text column.
        /// Otherwise StoreDateTimeWithMS selects NHibernateUtil.DateTime. Example:
        /// System.Collections.Generic.List&lt;System.String&gt; takes the JSON branch, and a String
        /// without the varchar flag gets text whatever its date flag.
        /// </summary>
        public string PropertyMappingCode(PropertyDetails normalProperty){
            var propertyMapper = new StringBuilder();
            propertyMapper.Append("Property(x => x." + normalProperty.GetPropertyName());

            if(normalProperty.propertyType.Contains("BitArray")){
                propertyMapper.Append(",map =>{map.Type<BitArrayUserType>(new { type = typeof(");
                propertyMapper.Append(normalProperty.propertyType);
                propertyMapper.Append(").AssemblyQualifiedName }); map.Column(col =>{col.SqlType(\"varbit\"); }); }");
            }
            else if (LocalUtil.GetJsonTypesInDPMFormat().Contains(normalProperty.propertyType) || (normalProperty.propertyType.Contains("<") && normalProperty.propertyType.Contains(">")))
                propertyMapper.Append(",map => { map.Type<JsonType<"+normalProperty.propertyType+">>(); map.Column(col=>{col.SqlType(\"json\"); }); }");
             else if (!normalProperty.UseVarCharDBTypeForString && normalProperty.propertyType == "System.String")
                 propertyMapper.Append(",map => { map.Column(col=>{col.SqlType(\"text\"); }); }");
            else if(normalProperty.StoreDateTimeWithMS){
                propertyMapper.Append(",map => { map.Type(NHibernate.NHibernateUtil.DateTime); }");
            }

            propertyMapper.Append(");");
            return propertyMapper.ToString();
        }

        public string GenerateCurrentSourceCode(){ // only current class
            // Without id properties no mapping can be built, so this logs and returns an empty
            // string; a name without a dot only draws a warning.
            if(viewInfo.idPropertiesDetails.Count == 0){
                Log.Error("Id properties not present in " + viewInfo.persistentModelName + ". Important error!! DPM not created");
                return "";
            }
            if(!viewInfo.persistentModelName.Contains('.'))
                Log.Warn("Persistent model: " + viewInfo.persistentModelName + " should be full name");
           
            CurrentSource = Constants.GetUsingHeaderString() + NameSpaceCode();
            return CurrentSource;
        }

        /// <summary>
        /// Runs the same checks as GenerateCurrentSourceCode but leaves out the using header.
        /// </summary>
        public string GenerateCurrentSourceCodeWithoutHeader(){ // only current class
            if(viewInfo.idPropertiesDetails.Count == 0){
                Log.Error("Id properties not present in " + viewInfo.persistentModelName + ". Important error!! DPM not created");
                return "";
            }
            if(!viewInfo.persistentModelName.Contains('.'))
                Log.Warn("Persistent model: " + viewInfo.persistentModelName + " should be full name");
           
            CurrentSource = NameSpaceCode();
            return CurrentSource;
        }

        /// <summary>
        /// Appends this model's namespace block to the existing text at Constants.SourcePath, or
        /// starts with the using header if that file is absent. It does not check id properties and
        /// does not update CurrentSource.
        /// </summary>
        public string GenerateAllSourceCode(){
            string source;
            if(System.IO.File.Exists(Constants.SourcePath)){
                source = System.IO.File.ReadAllText(Constants.SourcePath) + NameSpaceCode(); // all classes
            }else{
                source = Constants.GetUsingHeaderString() + NameSpaceCode();
            }
            return source;
        }
    }
}
