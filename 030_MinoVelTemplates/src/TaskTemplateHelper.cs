/*
 * Describes a function-block task type by reflection: the type's attributes give the id, name,
 * description and version. Each public property typed as an input or output leg becomes an alias,
 * with its data type taken from the leg's value type.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using MinoVel.Entities.Main;
using MinoVel.Entities.Templates;
using MinoVel.Infrastructure.Tools;
using MinoVel.Infrastructure.Value;
using MinoVel.Infrastructure.Common;
using MinoVel.Templates.Fb;
using System.Collections;
using MinoVel.CalcController;

namespace MinoVel.Templates
{
    public static class TaskTemplateHelper
    {
        public static FbTemplate CreateFbTempalte(Type t)
        {
            var template = new FbTemplate
                {
                    Id = SystemAttributeHelper.GetId(t),
                    DisplayName = SystemAttributeHelper.GetDisplayName(t),
                    Description = SystemAttributeHelper.GetDescription(t),
                    IsFbTemplate = true,
                    NativeTemplate = true,
                    Aliases = GetAliases(t),
                    Version = SystemAttributeHelper.GetVersion(t),
                };

            return template;
        }

        public static IEnumerable<FbAliasTemplate> GetAliases(Type t)
        {
            var result = new List<FbAliasTemplate>();

            // GetProperties without flags returns public properties, including those with private
            // setters; the alias list follows their order.
            var properties = t.GetProperties();

            foreach (var prop in properties)
            {
                var propType = prop.PropertyType;

                if (propType.IsGenericType == false)
                    continue;

                bool isInput;

                // The generic definition must match exactly, so other generic properties are
                // skipped.
                if (propType.GetGenericTypeDefinition() == typeof(InputFbLeg<>))
                    isInput = true;
                else if (propType.GetGenericTypeDefinition() == typeof(OutputFbLeg<>))
                    isInput = false;
                else
                    continue;

                // For BoolAlarmTask this yields seven aliases, six inputs and one output, each
                // named like its leg in OnInitailize.
                result.Add(new FbAliasTemplate
                    {
                        Id = SystemAttributeHelper.GetId(prop),
                        DisplayName = SystemAttributeHelper.GetDisplayName(prop),
                        Description = SystemAttributeHelper.GetDescription(prop),
                        DataType = GetAliasDataType(prop.PropertyType),
                        IsInput = isInput,
                        NameInternal = prop.Name,
                    });
            }

            return result;
        }

        private static EDataType GetAliasDataType(Type aliasType)
        {
            var genericTypes = aliasType.GetGenericArguments();

            // Types from GetAliases always carry one argument, such as bool for InputFbLeg<bool>.
            if (genericTypes.Length < 1)
                return EDataType.String;

            return TypeHelper.GetTypeDescription(genericTypes[0]);
        }
    }
}
