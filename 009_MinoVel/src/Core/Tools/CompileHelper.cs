/*
 * Turns a function-block template tree into C# source, compiles it with the CodeDom C# provider
 * into a temporary DLL and returns that DLL's bytes as a Base64 string. GetDll is the entry point:
 * templates the provider already lists as native yield null, and all others go to CompileFb.
 * GetSourceCode walks the tree depth first and produces one generated class per distinct class
 * name. GetFbClassCode assembles each class from helpers that emit leg fields, two constructors,
 * an execution body wiring the inner blocks together and an initialize body. All classes share one
 * namespace derived from the root's Id, and compile or read failures are logged and turn into a
 * null result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.CodeDom.Compiler;
using System.IO;
using log4net;
using MinoVel.Core.Common;
using MinoVel.Entities.Templates;
using MinoVel.Entities.Interfaces;
using MinoVel.Infrastructure.Tools;
using MinoVel.Entities;

namespace MinoVel.Core.Tools
{
    public static class CompileHelper
    {
        static readonly ILog Logger = LogManager.GetLogger("CompileHelper");
        
        /// <summary>
        /// Returns Base64 of the compiled assembly, or null when the template is null, source
        /// generation or compilation throws, the build reports errors, or reading the file fails.
        /// </summary>
        private static string CompileFb(FbTemplate fbHierarchy, INativeTemplateProvider templateProvider)
        {
            if (fbHierarchy == null)
                return null;

            // Format "N" gives the Guid as 32 hex digits with no hyphens or braces, so the result
            // is a valid identifier and also names the temporary DLL.
            string namespc = "uc_" + fbHierarchy.Id.ToString("N");

            var sources = new Dictionary<string, string>();
            CompilerResults compileResult = null;
            try
            {
                GetSourceCode(fbHierarchy, namespc, ref sources, templateProvider);
                // Each class is passed as a separate source unit to one compilation, so classes
                // can reference each other whatever order the dictionary yields them in.
                var sourceCodeInput = sources.Values.Reverse();
                compileResult = Compile(namespc, sourceCodeInput.ToArray());
            }
            catch (Exception ex)
            {
                Logger.Error(string.Format("Ошибка при попытке компилировании ФБ {0}", fbHierarchy.DisplayName), ex);
            }

            if (compileResult == null)
                return null;

            try
            {
                if (!HasError(compileResult, fbHierarchy.DisplayName))
                {
                    using (var file = File.OpenRead(compileResult.PathToAssembly))
                    {
                        var data = new byte[file.Length];
                        file.Read(data, 0, data.Length);

                        return Convert.ToBase64String(data);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(String.Format("Ошибка при чтении файла с скомпилированной сборкой {1} для ФБ {0}", fbHierarchy.DisplayName, compileResult.PathToAssembly), ex);
            }
            finally
            {
                // Runs after a successful read, after HasError returns true and after a read
                // exception, so the temporary DLL is removed on every path once a CompilerResults
                // exists; a failed delete is only logged.
                if (!string.IsNullOrEmpty(compileResult.PathToAssembly))
                {
                    try
                    {
                        File.Delete(compileResult.PathToAssembly);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(String.Format("Не удалось удалить созданный файл библиотеки {0}", compileResult.PathToAssembly), ex);
                    }
                }
            }
            // Reached when the build had errors or reading the assembly threw.
            return null;

        }

        /// <summary>
        /// Depth-first collection keyed by generated class name, so each class appears once: two
        /// instances of the same template share a cn_ name and yield one class, and that subtree is
        /// not walked again. Native inner blocks are skipped, so no source is produced for them and
        /// their class name comes from the provider.
        /// </summary>
        private static void GetSourceCode(IFbTemplate fbTemplate, string namespc, ref Dictionary<string, string> sources, INativeTemplateProvider templateProvider)
        {
            if (sources.ContainsKey(GetClassName(fbTemplate, templateProvider)))
                return;

            // The key is added before recursing, so an instance of the root template nested inside
            // itself hits the existing key instead of recursing forever.
            sources.Add(GetClassName(fbTemplate, templateProvider), GetFbClassCode(fbTemplate, namespc, templateProvider));

            if (fbTemplate.InnerBlocks == null || !fbTemplate.InnerBlocks.Any()) return;

            foreach (var h in fbTemplate.InnerBlocks)
            {
                if (IsNativeTemplate(h, templateProvider))
                {
                    continue;
                }
                GetSourceCode(h, namespc, ref sources, templateProvider);
            }
        }

        /// <summary>
        /// Emits one public readonly field per alias, inputs first and then outputs, each tagged
        /// with DisplayName and Id attributes. Quotes in display names are doubled because they sit
        /// inside a verbatim literal: a name like Temp "A" becomes @"Temp ""A""". Returns empty
        /// when there are no aliases.
        /// </summary>
        private static string GetPropertiesCode(IFbTemplate fbHierarchy)
        {
            var inputs = fbHierarchy.Aliases.Where(a => a.IsInput).ToList();
            string inputsCode = string.Empty;
            if (inputs.Any())
            {
                var inputProperties = inputs.Select(i => string.Format(@"		[DisplayName(@""{2}"")]
		[Id(""{3}"")]
		public readonly InputFbLeg<{0}> {1};
", TypeHelper.GetType(i.DataType).Name, GetAliasName(i), i.DisplayName?.Replace("\"", "\"\""), i.Id));
                inputsCode = string.Join(Environment.NewLine, inputProperties);
            }

            var outputs = fbHierarchy.Aliases.Where(a => !a.IsInput).ToList();
            string outputsCode = string.Empty;
            if (outputs.Any())
            {
                var outputProperties = outputs.Select(i => string.Format(@"		[DisplayName(@""{2}"")]
	
[Id(""{3}"")]
		public readonly OutputFbLeg<{0}> {1};
", TypeHelper.GetType(i.DataType).Name, GetAliasName(i), i.DisplayName?.Replace("\"", "\"\""), i.Id));
                outputsCode = string.Join(Environment.NewLine, outputProperties);
            }

            string properties = string.Empty;

            if (!string.IsNullOrEmpty(inputsCode))
            {
                properties += inputsCode + Environment.NewLine;
            }
            if (!string.IsNullOrEmpty(outputsCode))
            {
                properties += outputsCode + Environment.NewLine;
            }

            return properties;
        }

        /// <summary>
        /// Builds a constructor body from the leg construction code plus, for each inner block, an
        /// assignment creating its class and setting Name. Instance-level defaults are passed to
        /// the dictionary constructor; when there are none, GetDefValsDictionaryCode returns empty
        /// and the parameterless constructor is called, as in fb_&lt;id&gt; = new cn_&lt;tid&gt;();
        /// </summary>
        private static string GetConstructorCode(IFbTemplate fbHierarchy, INativeTemplateProvider templateProvider, Func<FbAliasTemplate, string> defValCreationFunc)
        {
            string legsInit = GetLegsInitCode(fbHierarchy, defValCreationFunc);
            if (fbHierarchy.InnerBlocks.Any())
            {
                legsInit += string.Join(Environment.NewLine, fbHierarchy.InnerBlocks.Select(h => string.Format("			{1} = new {0}({3});" + Environment.NewLine +
                    @"			{1}.Name = @""{2}"";", GetClassName(h, templateProvider), GetFbinstanceName(h), h.DisplayName?.Replace("\"", "\"\""), GetDefValsDictionaryCode(h))));
            }
            return legsInit;
        }

        /// <summary>
        /// Each leg is constructed with its alias name as a string, the owning instance and a
        /// container expression from the supplied function, so one layout serves both constructors.
        /// The defVal declaration is always emitted because ParamContainerCreationCode writes to it
        /// through out; in the parameterless constructor it stays unused.
        /// </summary>
        private static string GetLegsInitCode(IFbTemplate fbHierarchy, Func<FbAliasTemplate, string> contanierCreationFunc)
        {
            var inputs = fbHierarchy.Aliases.Where(a => a.IsInput).ToList();
            string inputsCode = string.Empty;
            if (inputs.Any())
            {
                var inputProperties = inputs.Select(i => string.Format(@"			{1} = new InputFbLeg<{0}>(""{2}"", this, {3});", TypeHelper.GetType(i.DataType), GetAliasName(i), GetAliasName(i), 
                    contanierCreationFunc(i)));
                inputsCode = string.Join(Environment.NewLine, inputProperties);
            }

            var outputs = fbHierarchy.Aliases.Where(a => !a.IsInput).ToList();
            string outputsCode = string.Empty;
            if (outputs.Any())
            {
                var outputProperties = outputs.Select(i => string.Format(@"			{1} = new OutputFbLeg<{0}>(""{2}"", this, {3});", TypeHelper.GetType(i.DataType), GetAliasName(i), GetAliasName(i), 
                    contanierCreationFunc(i)));
                outputsCode = string.Join(Environment.NewLine, outputProperties);
            }

            string legsInit = "string defVal = string.Empty;" + Environment.NewLine;
            if (!string.IsNullOrEmpty(inputsCode))
            {
                legsInit += inputsCode + Environment.NewLine;
            }
            if (!string.IsNullOrEmpty(outputsCode))
            {
                legsInit += outputsCode + Environment.NewLine;
            }

            return legsInit;
        }

        /// <summary>
        /// Emits the container expression for the dictionary constructor. If defaultValues holds
        /// the alias name, its string is parsed to the alias type, falling back to the type default
        /// when Parse yields null. Without an entry the type default is used, not the template's
        /// own DefaultValue. A DataType with numeric value 3 is emitted as (EDataType)3.
        /// </summary>
        private static string ParamContainerCreationCode(FbAliasTemplate alias)
        {
            return "defaultValues.TryGetValue(\"" + GetAliasName(alias) + "\", out defVal) ? ValueContainer.Parse( defVal, (EDataType)" + (int)alias.DataType +
                                     ", true) ?? ValueContainer.CreateDefault((EDataType)" + (int)alias.DataType + ", true) : ValueContainer.CreateDefault((EDataType)" + (int)alias.DataType + ", true)";

        }
        
        /// <summary>
        /// Used by the parameterless constructor: the template's DefaultValue is baked in as a
        /// verbatim literal with doubled quotes and parsed at runtime with the same null fallback;
        /// without a DefaultValue the type default is used.
        /// </summary>
        private static string ContainerCreationCode(FbAliasTemplate alias)
        {
            if (!string.IsNullOrEmpty(alias.DefaultValue))
            {
                return "" + "ValueContainer.Parse(@\"" + alias.DefaultValue.Replace("\"", "\"\"") +"\", (EDataType)" + (int)alias.DataType + ", true) ?? ValueContainer.CreateDefault((EDataType)" + (int)alias.DataType + ", true)";
            }
            return "" + "ValueContainer.CreateDefault((EDataType)" + (int)alias.DataType + ", true)";
        }

        /// <summary>
        /// Builds a collection initializer from the instance aliases that have a DefaultValue. An
        /// alias named Limit with default 10 gives new Dictionary&lt;string, string&gt;(){{"Limit",
        /// @"10"}}, which the generated class reads by the same GetAliasName key.
        /// </summary>
        private static string GetDefValsDictionaryCode(FbTemplateInstance fbi)
        {
            var defs = fbi.Aliases.Where(a => !string.IsNullOrEmpty(a.DefaultValue));
            if (!defs.Any()) return string.Empty;
            return "new Dictionary<string, string>(){" + string.Join(", ", defs.Select(a => "{\"" + GetAliasName(a) + "\", @\"" + a.DefaultValue.Replace("\"", "\"\"") + "\"}")) +
                   "}";
        }

        /// <summary>
        /// Emits one private readonly field per inner block, typed by its class name and named
        /// after the instance Id, so two instances of one template get separate fields of the same
        /// class.
        /// </summary>
        private static string GetInnerFbDeclare(IFbTemplate fbHierarchy, INativeTemplateProvider templateProvider)
        {
            if (!fbHierarchy.InnerBlocks.Any())
                return string.Empty;

            return string.Join(Environment.NewLine, fbHierarchy.InnerBlocks.Select(h => string.Format("		private readonly {0} {1};\r\n", GetClassName(h, templateProvider), GetFbinstanceName(h))));
        }

        /// <summary>
        /// Null marks a leaf block, and GetFbClassCode then uses the template's SourceCode as the
        /// OnExecute body. For composite blocks, the inner blocks run in ExecuteOrder; OrderBy is
        /// stable, so ties keep InnerBlocks order. Each block has its inputs fed, then Execute
        /// called, then its outputs copied up.
        /// </summary>
        private static string GetExecutionFuncCode(IFbTemplate fbTemplate)
        {
            if (!fbTemplate.InnerBlocks.Any())
            {
                return null;
            }

            string innerCode = string.Empty;
            foreach (var fbi in fbTemplate.InnerBlocks.OrderBy(t => t.ExecuteOrder))
            {
                foreach (var input in fbi.Aliases.Where(a => a.IsInput))
                {
                    // An inner input's ConnectorId names its source; the parent's input aliases
                    // are tried first, giving e.g. fb_X.In1.SetValue(ParentIn);
                    var source = fbTemplate.Aliases.FirstOrDefault(a => a.IsInput && a.Id == input.ConnectorId);
                    if (source != null)
                    {
                        innerCode += string.Format("			{0}.{1}.SetValue({2});\r\n ", GetFbinstanceName(fbi), GetAliasName(input), GetAliasName(source));
                    }
                    else
                    {
                        // Otherwise the first output of another inner block whose Id matches wins;
                        // an input with no match at all gets no SetValue line.
                        foreach (var innerFbi in fbTemplate.InnerBlocks)
                        {
                            if (innerFbi.Equals(fbi)) continue;
                            var src = innerFbi.Aliases.FirstOrDefault(a => !a.IsInput && a.Id == input.ConnectorId);
                            if (src != null)
                            {
                                innerCode += string.Format(" 			{0}.{1}.SetValue({2}.{3});\r\n ", GetFbinstanceName(fbi),
                                                           GetAliasName(input), GetFbinstanceName(innerFbi), GetAliasName(src));
                                break;
                            }
                        }
                    }
                }
                
                innerCode += string.Format("			{0}.Execute();\r\n ", GetFbinstanceName(fbi));
                foreach (var output in fbi.Aliases.Where(a => !a.IsInput))
                {
                    // Direction is reversed here: a parent output's ConnectorId points at the
                    // inner output's Id, and only the first parent output found is set.
                    var dest = fbTemplate.Aliases.FirstOrDefault(a => !a.IsInput && a.ConnectorId == output.Id);
                    if (dest != null)
                    {
                        innerCode += String.Format("			{0}.SetValue({1}.{2});\r\n ", GetAliasName(dest), GetFbinstanceName(fbi), GetAliasName(output));
                    }
                }
            }

            return innerCode;
        }

        /// <summary>
        /// Initializes inner blocks in InnerBlocks order rather than ExecuteOrder and copies each
        /// ErrorBrake flag; bool.ToString gives True or False, which is lowered to the C# literals
        /// true or false.
        /// </summary>
        private static string GetInitializeFuncCode(IFbTemplate fbHierarchy)
        {
            if (fbHierarchy.InnerBlocks == null || !fbHierarchy.InnerBlocks.Any())
                return string.Empty;

            string legsInit = string.Empty;
            foreach (var h in fbHierarchy.InnerBlocks)
            {
                legsInit += string.Format("			{0}.Initialize(); \r\n", GetFbinstanceName(h));
                legsInit += string.Format("			{0}.ErrorBrake = {1}; \r\n", GetFbinstanceName(h), h.ErrorBrake.ToString().ToLower());
            }
            return legsInit;
        }

        /// <summary>
        /// Fills one class template. Placeholders 0 to 9 are the namespace, display name,
        /// visibility, class name, leg fields, inner block fields, OnExecute body, OnInitailize
        /// body, parameterless constructor body and dictionary constructor body. Braces meant for
        /// the generated code are doubled because the string goes through String.Format.
        /// </summary>
        private static string GetFbClassCode(IFbTemplate fbTemplate, string namespc, INativeTemplateProvider templateProvider)
        {
            string executionFuncCode = GetExecutionFuncCode(fbTemplate) ?? fbTemplate.SourceCode;
            string properties = GetPropertiesCode(fbTemplate);
            string innerFb = GetInnerFbDeclare(fbTemplate, templateProvider);
            string initFunc = GetInitializeFuncCode(fbTemplate);
            // Objects of type FbTemplate get a public class; any other IFbTemplate, such as an
            // inner instance, gets an internal one.
            string visibility = fbTemplate is FbTemplate ? "public" : "internal";

            string legsInit = GetConstructorCode(fbTemplate, templateProvider, ContainerCreationCode);
            string paramLegsInit = GetConstructorCode(fbTemplate, templateProvider, ParamContainerCreationCode);

            string code = String.Format(@"using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MinoVel.Entities;
using MinoVel.Infrastructure.Common;
using MinoVel.CalcController;
using MinoVel.Infrastructure.Value;
using MinoVel.Templates;
namespace {0} 
{{
	[DisplayName(@""{1}"")] 
	{2} class {3}:FbInstanceBase 
	{{
		protected override void OnExecute() 
		{{ 
{6}
		}} 
		public {3}(IDictionary<string, string> defaultValues)
		{{
{9}
		}}

		public {3}()
		{{
{8}
		}}

{4} 
{5} 

		protected override void OnInitailize() 
		{{ 
{7}
		}} 
	}} 
}} 
", namespc, fbTemplate.DisplayName?.Replace("\"", "\"\""), visibility, GetClassName(fbTemplate, templateProvider), properties, innerFb, executionFuncCode, initFunc, legsInit, paramLegsInit);
            return code;
        }

        /// <summary>
        /// References three framework assemblies and the MinoVel.dll found next to the current
        /// assembly. Because GenerateInMemory is left false, CompilerParameters writes the output
        /// to disk and PathToAssembly points at it.
        /// </summary>
        private static CompilerResults Compile(string name, string[] classesCode)
        {
            var codeProvider = CodeDomProvider.CreateProvider("C#");

            string[] files = new[]
                                 {
                                     "System.dll",
                                     "System.Core.dll",
                                     "System.Data.dll",
                                     Path.Combine(AssemblyHelper.GetCurrentAssemblyPath(), "MinoVel.dll")
                                 };

            // Path.GetTempPath ends with a separator, so plain concatenation gives e.g.
            // <temp>uc_<32 hex>.dll, the same file name for every compile of one root template.
            var fileName = Path.GetTempPath() + name + ".dll";
            var cp = new CompilerParameters(files, fileName);

            return codeProvider.CompileAssemblyFromSource(cp, classesCode);
        }
        
        /// <summary>
        /// Returns true only when errors exist, logging just the non-warning entries. Warnings
        /// alone return false and are logged at Error level with every entry listed; a clean build
        /// logs at Info.
        /// </summary>
        private static bool HasError(CompilerResults compileResult, string fbName)
        {
            if (compileResult.Errors.HasErrors)
            {
                var errMsg = String.Format("Компиляция задачи {0} провалилась. Ошибки: {1}", fbName, String.Join(Environment.NewLine, compileResult.Errors.Cast<CompilerError>().Where(e => !e.IsWarning).Select(e => String.Format("Строка: {0}, Столбец: {1}, Ошибка: {2}", e.Line, e.Column, e.ErrorText))));
                Logger.Error(errMsg);
                return true;
            }
            if (compileResult.Errors.HasWarnings)
            {
                var warnMsg = String.Format("Компиляция ФБ {0} завершилась успешно. Предупреждения: {1}", fbName, String.Join(Environment.NewLine, compileResult.Errors.Cast<CompilerError>().Select(e => String.Format("Строка: {0}, Столбец: {1}, Ошибка: {2}", e.Line, e.Column, e.ErrorText))));
                Logger.Error(warnMsg);
            }
            else
            {
                Logger.InfoFormat("Компиляция ФБ {0} завершилась успешно", fbName);
            }
            return false;
        }

        /// <summary>
        /// Dispatches on runtime type: an instance takes its name from the template it was created
        /// from, anything else from its own Id. A template and its instances therefore map to the
        /// same cn_ name.
        /// </summary>
        private static string GetClassName(IFbTemplate fbTemplate, INativeTemplateProvider templateProvider)
        {
            if (fbTemplate is FbTemplateInstance)
                return GetClassName(fbTemplate as FbTemplateInstance, templateProvider);
            else
                return "cn_" + fbTemplate.Id.ToString("N");
        }

        /// <summary>
        /// A native template resolves to the Name the provider returns, so generated code refers to
        /// it by that simple name; otherwise the name is cn_ plus the original template's Id.
        /// </summary>
        private static string GetClassName(FbTemplateInstance fbHierarchy, INativeTemplateProvider templateProvider)
        {
            var type = templateProvider.GetNativbeFb(fbHierarchy.OriginalTemplateId);
            if (type != null)
                return type.Name;

            return "cn_" + fbHierarchy.OriginalTemplateId.ToString("N");
        }

        /// <summary>
        /// NameInternal is used verbatim as field name, leg name and dictionary key; without it the
        /// alias gets an_ plus its 32-digit Id.
        /// </summary>
        private static string GetAliasName(FbAliasTemplate fbAlias)
        {            
            if (!String.IsNullOrEmpty(fbAlias.NameInternal)) return fbAlias.NameInternal;
            return "an_" + fbAlias.Id.ToString("N");
        }

        /// <summary>
        /// Unlike class names, instance field names come from the instance's own Id, so each
        /// placement of a template stays distinct.
        /// </summary>
        private static string GetFbinstanceName(FbTemplateInstance fbHierarchy)
        {
            return "fb_" + fbHierarchy.Id.ToString("N");
        }

        /// <summary>
        /// Both overloads fetch the provider's full template list on every call; this one compares
        /// the template's own Id.
        /// </summary>
        private static bool IsNativeTemplate(FbTemplate task, INativeTemplateProvider templateProvider)
        {
            return templateProvider.GetFbTemplates().Any(fbt => fbt.Id == task.Id);
        }

        /// <summary>
        /// An instance counts as native when the template it was created from, its
        /// OriginalTemplateId, is in the provider's list.
        /// </summary>
        private static bool IsNativeTemplate(FbTemplateInstance task, INativeTemplateProvider templateProvider)
        {
            return templateProvider.GetFbTemplates().Any(fbt => fbt.Id == task.OriginalTemplateId);
        }

        /// <summary>
        /// Throws ArgumentNullException for a null task and returns null both for native templates,
        /// which are not compiled, and for any compile failure, so the result alone does not tell
        /// the two apart.
        /// </summary>
        public static string GetDll(FbTemplate task, INativeTemplateProvider templateProvider)
        {
            if (task == null)
                throw new ArgumentNullException("task");

            if (IsNativeTemplate(task, templateProvider))
            {
                return null;
            }

            return CompileFb(task, templateProvider);
        }
        
    }
    
    /// <summary>
    /// Mutable property bag for a tree node: Items holds child nodes of the same type, and ToString
    /// shows Name.
    /// </summary>
    class FbHierarchy
    {
        public Guid Id { get; set; }
        public Guid TemplateInstanceId { get; set; }
        public bool IsRoot { get; set; }
        public string Name { get; set; }
        public IEnumerable<FbAliasModel> Aliases { get; set; }
        public IEnumerable<FbHierarchy> Items { get; set; }
        public string SourceCode { get; set; }
        
        public string DllContent { get; set; }

        public int ExecutionOrder { get; set; }
        
        public string ClassName { get; set; }
        public string TemplateInstanceName { get; set; }
        public bool OnlyChange { get; set; }
        public bool ErrorBrake { get; set; }

        public override string ToString()
        {
            return Name;
        }
    }
    /// <summary>
    /// Property bag for one leg; DataType is a string here, unlike the alias templates above, whose
    /// DataType is cast to int. ToString shows DisplayName.
    /// </summary>
    class FbAliasModel
    {
        public Guid Id { get; set; }
        public string NameInternal { get; set; }
        public string DataType { get; set; }
        public string NestedType { get; set; }
        public bool IsInput { get; set; }
        public Guid? LinkId { get; set; }
        public string DefaultValue { get; set; }

        public string DisplayName { get; set; }

        public override string ToString()
        {
            return DisplayName;
        }
    }
}
