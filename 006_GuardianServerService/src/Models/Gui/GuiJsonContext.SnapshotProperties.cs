/*
 * Describes the JSON shape of GuiSnapshot for System.Text.Json in two ways: a table of sixteen
 * property descriptors and a direct writer. GuiSnapshotPropInit turns each snapshot property into
 * a JsonPropertyInfo through JsonMetadataServices, giving the serializer typed getters, setters
 * and converter lookup bound to the supplied options. GuiSnapshotSerializeHandler writes the same
 * sixteen properties straight to a Utf8JsonWriter in the same order, passing nested objects and
 * lists to sibling handlers on this context and nullable values to the NullableBoolean and
 * NullableDateTime type infos. The handler only writes, so reading JSON back into a snapshot
 * depends on the descriptors, and both lists must change together when a snapshot property is
 * added, removed or renamed. The partial class also exposes a lazily cached type info for a list
 * of ComputerAvProductFact.
 */
namespace Guardian.Server.Service.Models.Gui
{
    using global::System;
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Metadata;

    public partial class GuiJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        /// <summary>
        /// Builds one descriptor per GuiSnapshot property and returns them as an array whose order
        /// matches the write order in GuiSnapshotSerializeHandler. Each descriptor follows the same
        /// recipe: fill a JsonPropertyInfoValues&lt;T&gt; with the property's CLR type, accessors
        /// and flags, then bind it to the options through JsonMetadataServices.CreatePropertyInfo.
        /// Nothing is cached here, so each call builds sixteen new descriptors.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] GuiSnapshotPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // The length is fixed at 16 and every index from 0 to 15 is filled below, so adding a
            // snapshot property means growing this array and adding a matching block; a slot left
            // unfilled would stay null.
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[16];

            // The generic argument must be the property's exact declared type, because the getter
            // returns T and the reflection lookup in AttributeProviderFactory also matches on that
            // type.
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Guardian.Server.Service.Models.Gui.GuiSnapshot),
                Converter = null,
                Getter = static obj => ((global::Guardian.Server.Service.Models.Gui.GuiSnapshot)obj).Version,
                Setter = static (obj, value) => ((global::Guardian.Server.Service.Models.Gui.GuiSnapshot)obj).Version = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Version",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Guardian.Server.Service.Models.Gui.GuiSnapshot).GetProperty("Version", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            // CreatePropertyInfo joins the static description with the options, so the same values
            // bound to different JsonSerializerOptions can yield different converters and naming.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);

            // DateTime is a value type, so the typed getter returns it without boxing, and the
            // null-forgiving value! in the setter has no effect on a non-nullable struct.
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.DateTime>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Guardian.Server.Service.Models.Gui.GuiSnapshot),
                Converter = null,
                Getter = static obj => ((global::Guardian.Server.Service.Models.Gui.GuiSnapshot)obj).GeneratedAt,
                Setter = static (obj, value) => ((global::Guardian.Server.Service.Models.Gui.GuiSnapshot)obj).GeneratedAt = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "GeneratedAt",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Guardian.Server.Service.Models.Gui.GuiSnapshot).GetProperty("GeneratedAt", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::System.DateTime), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);

            // Overall is another plain string property, handled like Version: the default string
            // converter and no ignore rule of its own.
            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Guardian.Server.Service.Models.Gui.GuiSnapshot),
                Converter = null,
                Getter = static obj => ((global::Guardian.Server.Service.Models.Gui.GuiSnapshot)obj).Overall,
                Setter = static (obj, value) => ((global::Guardian.Server.Service.Models.Gui.GuiSnapshot)obj).Overall = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Overall",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Guardian.Server.Service.Models.Gui.GuiSnapshot).GetProperty("Overall", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);

            // For a nested object type such as GuiProtection, a null Converter means the
            // serializer looks up GuiProtection's own metadata through the options, so the nested
            // object's shape is defined by that type's descriptors, not here.
            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Guardian.Server.Service.Models.Gui.GuiProtection>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Guardian.Server.Service.Models.Gui.GuiSnapshot),
                Converter = null,
                Getter = static obj => ((global::Guardian.Server.Service.Models.Gui.GuiSnapshot)obj).Protection,
                Setter = static (obj, value) => ((global::Guardian.Server.Service.Models.Gui.GuiSnapshot)obj).Protection = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Protection",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Guardian.Server.Service.Models.Gui.GuiSnapshot).GetProperty("Protection", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::Guardian.Server.Service.Models.Gui.GuiProtection), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);

            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Guardian.Server.Service.Models.Gui.GuiEngine>
            {
                // IsProperty, IsPublic and IsVirtual describe the member as a public, non-virtual
                // instance property; these flags describe the member and do not change how its
                // value is read or written.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Guardian.Server.Service.Models.Gui.GuiSnapshot),
                Converter = null,
                Getter = static obj => ((global::Guardian.Server.Service.Models.Gui.GuiSnapshot)obj).Engine,
                Setter = static (obj, value) => ((global::Guardian.Server.Service.Models.Gui.GuiSnapshot)obj).Engine = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Engine",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Guardian.Server.Service.Models.Gui.GuiSnapshot).GetProperty("Engine", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::Guardian.Server.Service.Models.Gui.GuiEngine), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info4);

            // IgnoreCondition null leaves the decision of whether to skip this property to the
            // options' DefaultIgnoreCondition; for example, WhenWritingNull there would omit a
            // null Activation on the metadata path.
            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Guardian.Server.Service.Models.Gui.GuiActivation>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Guardian.Server.Service.Models.Gui.GuiSnapshot),
                Converter = null,
                Getter = static obj => ((global::Guardian.Server.Service.Models.Gui.GuiSnapshot)obj).Activation,
                Setter = static (obj, value) => ((global::Guardian.Server.Service.Models.Gui.GuiSnapshot)obj).Activation = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Activation",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Guardian.Server.Service.Models.Gui.GuiSnapshot).GetProperty("Activation", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::Guardian.Server.Service.Models.Gui.GuiActivation), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info5);

            // HasJsonInclude false and IsExtensionData false mark License as an ordinary property:
            // it is not forced in by an include attribute and does not collect unmatched JSON
            // members.
            var info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Guardian.Server.Service.Models.Gui.GuiLicense>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Guardian.Server.Service.Models.Gui.GuiSnapshot),
                Converter = null,
                Getter = static obj => ((global::Guardian.Server.Service.Models.Gui.GuiSnapshot)obj).License,
                Setter = static (obj, value) => ((global::Guardian.Server.Service.Models.Gui.GuiSnapshot)obj).License = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "License",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Guardian.Server.Service.Models.Gui.GuiSnapshot).GetProperty("License", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::Guardian.Server.Service.Models.Gui.GuiLicense), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info6);

            // Components is a List<GuiComponent>; the setter assigns the list reference as a
            // whole, so reading replaces whatever list the snapshot held rather than adding to it.
            var info7 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::Guardian.Server.Service.Models.Gui.GuiComponent>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Guardian.Server.Service.Models.Gui.GuiSnapshot),
                Converter = null,
                Getter = static obj => ((global::Guardian.Server.Service.Models.Gui.GuiSnapshot)obj).Components,
                Setter = static (obj, value) => ((global::Guardian.Server.Service.Models.Gui.GuiSnapshot)obj).Components = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Components",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Guardian.Server.Service.Models.Gui.GuiSnapshot).GetProperty("Components", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::System.Collections.Generic.List<global::Guardian.Server.Service.Models.Gui.GuiComponent>), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info7);

            // Modules follows the same list pattern as Components, with element metadata for
            // GuiModule resolved through the options.
            var info8 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::Guardian.Server.Service.Models.Gui.GuiModule>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Guardian.Server.Service.Models.Gui.GuiSnapshot),
                Converter = null,
                Getter = static obj => ((global::Guardian.Server.Service.Models.Gui.GuiSnapshot)obj).Modules,
                Setter = static (obj, value) => ((global::Guardian.Server.Service.Models.Gui.GuiSnapshot)obj).Modules = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Modules",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Guardian.Server.Service.Models.Gui.GuiSnapshot).GetProperty("Modules", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::System.Collections.Generic.List<global::Guardian.Server.Service.Models.Gui.GuiModule>), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[8] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info8);

            // Computers holds the GuiComputerCounts object; like the other nested objects, its
            // members are described by that type's metadata.
            var info9 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Guardian.Server.Service.Models.Gui.GuiComputerCounts>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Guardian.Server.Service.Models.Gui.GuiSnapshot),
                Converter = null,
                Getter = static obj => ((global::Guardian.Server.Service.Models.Gui.GuiSnapshot)obj).Computers,
                Setter = static (obj, value) => ((global::Guardian.Server.Service.Models.Gui.GuiSnapshot)obj).Computers = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Computers",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Guardian.Server.Service.Models.Gui.GuiSnapshot).GetProperty("Computers", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::Guardian.Server.Service.Models.Gui.GuiComputerCounts), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[9] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info9);

            // The PropertyName string must spell the CLR name exactly, digits included, because
            // AttributeProviderFactory passes it to Type.GetProperty; renaming the property
            // without this string makes that lookup return null.
            var info10 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Guardian.Server.Service.Models.Gui.GuiDetectionCounts>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Guardian.Server.Service.Models.Gui.GuiSnapshot),
                Converter = null,
                Getter = static obj => ((global::Guardian.Server.Service.Models.Gui.GuiSnapshot)obj).Detections30d,
                Setter = static (obj, value) => ((global::Guardian.Server.Service.Models.Gui.GuiSnapshot)obj).Detections30d = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Detections30d",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Guardian.Server.Service.Models.Gui.GuiSnapshot).GetProperty("Detections30d", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::Guardian.Server.Service.Models.Gui.GuiDetectionCounts), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[10] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info10);

            // UpdateMethod is a string like Version and Overall; on this path a null value is
            // subject only to the options' ignore rules.
            var info11 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Guardian.Server.Service.Models.Gui.GuiSnapshot),
                Converter = null,
                Getter = static obj => ((global::Guardian.Server.Service.Models.Gui.GuiSnapshot)obj).UpdateMethod,
                Setter = static (obj, value) => ((global::Guardian.Server.Service.Models.Gui.GuiSnapshot)obj).UpdateMethod = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "UpdateMethod",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Guardian.Server.Service.Models.Gui.GuiSnapshot).GetProperty("UpdateMethod", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[11] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info11);

            // bool? maps a JSON null to a value-less nullable and true or false to a value, so
            // absent and false stay distinct after a round trip.
            var info12 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Guardian.Server.Service.Models.Gui.GuiSnapshot),
                Converter = null,
                Getter = static obj => ((global::Guardian.Server.Service.Models.Gui.GuiSnapshot)obj).UpdateMethodFromPortal,
                Setter = static (obj, value) => ((global::Guardian.Server.Service.Models.Gui.GuiSnapshot)obj).UpdateMethodFromPortal = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "UpdateMethodFromPortal",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Guardian.Server.Service.Models.Gui.GuiSnapshot).GetProperty("UpdateMethodFromPortal", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(bool?), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[12] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info12);

            // LastUpdateUtc and NextUpdateUtc are DateTime? so each can be missing; the nullable
            // converter writes JSON null when HasValue is false and otherwise defers to the
            // DateTime converter.
            var info13 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.DateTime?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Guardian.Server.Service.Models.Gui.GuiSnapshot),
                Converter = null,
                Getter = static obj => ((global::Guardian.Server.Service.Models.Gui.GuiSnapshot)obj).LastUpdateUtc,
                Setter = static (obj, value) => ((global::Guardian.Server.Service.Models.Gui.GuiSnapshot)obj).LastUpdateUtc = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "LastUpdateUtc",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Guardian.Server.Service.Models.Gui.GuiSnapshot).GetProperty("LastUpdateUtc", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::System.DateTime?), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[13] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info13);

            var info14 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.DateTime?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Guardian.Server.Service.Models.Gui.GuiSnapshot),
                Converter = null,
                Getter = static obj => ((global::Guardian.Server.Service.Models.Gui.GuiSnapshot)obj).NextUpdateUtc,
                Setter = static (obj, value) => ((global::Guardian.Server.Service.Models.Gui.GuiSnapshot)obj).NextUpdateUtc = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "NextUpdateUtc",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Guardian.Server.Service.Models.Gui.GuiSnapshot).GetProperty("NextUpdateUtc", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::System.DateTime?), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[14] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info14);

            // UnknownDevices is the only int; NumberHandling null means the options'
            // NumberHandling decides whether a quoted number such as "5" is accepted or written.
            var info15 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Guardian.Server.Service.Models.Gui.GuiSnapshot),
                Converter = null,
                Getter = static obj => ((global::Guardian.Server.Service.Models.Gui.GuiSnapshot)obj).UnknownDevices,
                Setter = static (obj, value) => ((global::Guardian.Server.Service.Models.Gui.GuiSnapshot)obj).UnknownDevices = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "UnknownDevices",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Guardian.Server.Service.Models.Gui.GuiSnapshot).GetProperty("UnknownDevices", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(int), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[15] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info15);

            // The caller receives the array as built; no sorting happens, so the index order
            // assigned above is the property order the metadata reports.
            return properties;
        }

        /// <summary>
        /// Writes a GuiSnapshot without consulting the descriptors above: property names come from
        /// the PropName_ members, and values go to typed writer calls or to the matching handler
        /// for nested types. Every property is written on each call, with no per-property ignore
        /// checks, so nulls and default values always appear in the output.
        /// </summary>
        private void GuiSnapshotSerializeHandler(Utf8JsonWriter writer, global::Guardian.Server.Service.Models.Gui.GuiSnapshot? value)
        {
            // A null snapshot becomes a single JSON null literal rather than an empty object, and
            // the method returns before opening any object.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            // Everything written until WriteEndObject lands inside this object; exactly one end
            // must pair with this start or the writer's nesting is left unbalanced.
            writer.WriteStartObject();

            // With a null string value, this overload writes the property with a JSON null literal
            // rather than omitting it.
            writer.WriteString(PropName_version, value.Version);
            // The DateTime overload writes an ISO 8601 string whose suffix follows the value's
            // Kind: Utc gets Z, Local gets its offset, and Unspecified gets no suffix.
            writer.WriteString(PropName_generatedAt, value.GeneratedAt);
            writer.WriteString(PropName_overall, value.Overall);
            // Nested values are split into a name write and a handler call; the handler must write
            // exactly one value, or a null literal, for this name to keep the JSON valid.
            writer.WritePropertyName(PropName_protection);
            // GuiProtectionSerializeHandler receives the same writer, so the nested object is
            // written in place between this name and the next one.
            GuiProtectionSerializeHandler(writer, value.Protection);
            writer.WritePropertyName(PropName_engine);
            GuiEngineSerializeHandler(writer, value.Engine);
            writer.WritePropertyName(PropName_activation);
            GuiActivationSerializeHandler(writer, value.Activation);
            writer.WritePropertyName(PropName_license);
            GuiLicenseSerializeHandler(writer, value.License);
            writer.WritePropertyName(PropName_components);
            // Lists go to their own handlers, which write the array for Components here and for
            // Modules below.
            ListGuiComponentSerializeHandler(writer, value.Components);
            writer.WritePropertyName(PropName_modules);
            ListGuiModuleSerializeHandler(writer, value.Modules);
            writer.WritePropertyName(PropName_computers);
            // Computers and Detections30d follow the same name-then-handler pattern as the other
            // nested objects.
            GuiComputerCountsSerializeHandler(writer, value.Computers);
            writer.WritePropertyName(PropName_detections30d);
            GuiDetectionCountsSerializeHandler(writer, value.Detections30d);
            // UpdateMethod is written in the same way as the other strings, with null written as a
            // JSON null literal.
            writer.WriteString(PropName_updateMethod, value.UpdateMethod);
            writer.WritePropertyName(PropName_updateMethodFromPortal);
            // Nullable values go through JsonSerializer.Serialize with the context's
            // NullableBoolean type info, which writes null when HasValue is false and true or
            // false otherwise.
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.UpdateMethodFromPortal, NullableBoolean);
            writer.WritePropertyName(PropName_lastUpdateUtc);
            // Both nullable timestamps use the NullableDateTime type info, so when a value is
            // present it is written in the same ISO 8601 form as GeneratedAt.
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.LastUpdateUtc, NullableDateTime);
            writer.WritePropertyName(PropName_nextUpdateUtc);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.NextUpdateUtc, NullableDateTime);
            // The int goes out as a bare JSON number; this direct call does not apply the options'
            // NumberHandling.
            writer.WriteNumber(PropName_unknownDevices, value.UnknownDevices);

            // Closes the object opened at the start of the handler.
            writer.WriteEndObject();
        }

        /// <summary>
        /// Returns the type info for List&lt;ComputerAvProductFact&gt;, fetched from Options on
        /// first use and then cached in _ListComputerAvProductFact by the null-coalescing
        /// assignment. The cast assumes GetTypeInfo returns the generic JsonTypeInfo for exactly
        /// this list type. There is no lock, so two first calls at the same moment may each fetch
        /// it, and the later assignment is the one kept.
        /// </summary>
        public JsonTypeInfo<global::System.Collections.Generic.List<global::Guardian.EfCore.Models.ClientInfo.ComputerAvProductFact>> ListComputerAvProductFact => _ListComputerAvProductFact ??= (JsonTypeInfo<global::System.Collections.Generic.List<global::Guardian.EfCore.Models.ClientInfo.ComputerAvProductFact>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.List<global::Guardian.EfCore.Models.ClientInfo.ComputerAvProductFact>));
    }
}
