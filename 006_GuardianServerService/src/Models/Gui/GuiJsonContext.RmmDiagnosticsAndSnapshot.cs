/*
 * Supplies System.Text.Json contract metadata for the GUI types GuiRmmDiagnostics and GuiSnapshot
 * inside the partial GuiJsonContext. Each Create_ method first defers to a custom converter
 * registered on the options. If there is none, it builds object metadata from a parameterless
 * constructor, a deferred property initializer and a direct serialize handler. For
 * GuiRmmDiagnostics, the property list and the handler must describe the same two members, Allowed
 * and Error, or reading and writing will disagree. The GuiSnapshot accessor caches the metadata
 * that Options resolves on first use.
 */
namespace Guardian.Server.Service.Models.Gui {
    using global::System.CodeDom.Compiler;
    using global::System.Collections;
    using global::System.Collections.Generic;
    using global::System.ComponentModel;
    using global::System.Diagnostics;
    using global::System.Diagnostics.CodeAnalysis;
    using global::System.Globalization;
    using global::System.IO;
    using global::System.Reflection;
    using global::System.Runtime.CompilerServices;
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Converters;
    using global::System.Text.Json.Serialization.Metadata;

    public partial class GuiJsonContext : JsonSerializerContext {
        private JsonTypeInfo<global::Guardian.Server.Service.Models.Gui.GuiRmmDiagnostics> Create_GuiRmmDiagnostics(JsonSerializerOptions options)
        {
            // When the options carry a runtime custom converter for GuiRmmDiagnostics, that
            // converter's metadata is used as is and the whole object description below is
            // skipped.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Guardian.Server.Service.Models.Gui.GuiRmmDiagnostics>(options, out JsonTypeInfo<global::Guardian.Server.Service.Models.Gui.GuiRmmDiagnostics> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<global::Guardian.Server.Service.Models.Gui.GuiRmmDiagnostics>
                {
                    // Deserialization always goes through the parameterless constructor; there is
                    // no parameterized path, so properties are filled through their setters
                    // afterwards.
                    ObjectCreator = static () => new global::Guardian.Server.Service.Models.Gui.GuiRmmDiagnostics(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => GuiRmmDiagnosticsPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Guardian.Server.Service.Models.Gui.GuiRmmDiagnostics).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = GuiRmmDiagnosticsSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::Guardian.Server.Service.Models.Gui.GuiRmmDiagnostics>(options, objectInfo);
                // A null value sets no type-level number handling, so whatever the options specify
                // applies.
                jsonTypeInfo.NumberHandling = null;
            }

            // Set on both branches, so even metadata from a custom converter is marked as coming
            // from this context.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Builds the two read/write property descriptors in declaration order: index 0 is Allowed
        /// (bool) and index 1 is Error (string).
        /// </summary>
        private static JsonPropertyInfo[] GuiRmmDiagnosticsPropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[2];

            // A null Converter means the default converter for bool is taken from the options. A
            // null JsonPropertyName means no attribute renames the member, so the JSON name comes
            // from PropertyName and the options' naming policy.
            var info0 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Guardian.Server.Service.Models.Gui.GuiRmmDiagnostics),
                Converter = null,
                Getter = static obj => ((global::Guardian.Server.Service.Models.Gui.GuiRmmDiagnostics)obj).Allowed,
                Setter = static (obj, value) => (((global::Guardian.Server.Service.Models.Gui.GuiRmmDiagnostics)obj).Allowed) = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Allowed",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Guardian.Server.Service.Models.Gui.GuiRmmDiagnostics).GetProperty("Allowed", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(bool), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[0] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info0);

            // Error is a reference type, so a null value round-trips as JSON null through this
            // descriptor.
            var info1 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Guardian.Server.Service.Models.Gui.GuiRmmDiagnostics),
                Converter = null,
                Getter = static obj => ((global::Guardian.Server.Service.Models.Gui.GuiRmmDiagnostics)obj).Error,
                Setter = static (obj, value) => (((global::Guardian.Server.Service.Models.Gui.GuiRmmDiagnostics)obj).Error) = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Error",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Guardian.Server.Service.Models.Gui.GuiRmmDiagnostics).GetProperty("Error", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[1] = JsonMetadataServices.CreatePropertyInfo<string>(options, info1);

            return properties;
        }

        /// <summary>
        /// This handler writes JSON directly and does not read the property descriptors above.
        /// Adding, removing or renaming a member therefore has to be done here as well as in
        /// GuiRmmDiagnosticsPropInit.
        /// </summary>
        private void GuiRmmDiagnosticsSerializeHandler(Utf8JsonWriter writer, global::Guardian.Server.Service.Models.Gui.GuiRmmDiagnostics value)
        {
            // A null instance becomes a bare JSON null rather than an empty object.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            // The property names come from the pre-encoded fields PropName_allowed and
            // PropName_error, so the options' naming policy is not applied again on this path.
            // Output order is fixed: Allowed, then Error.
            writer.WriteBoolean(PropName_allowed, value.Allowed);
            // When Error is null, Utf8JsonWriter writes "error": null under the encoded name
            // instead of leaving the property out.
            writer.WriteString(PropName_error, value.Error);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public JsonTypeInfo<global::Guardian.Server.Service.Models.Gui.GuiSnapshot> GuiSnapshot
        {
            // The first read asks Options to resolve the metadata for GuiSnapshot, casts it and
            // stores it in _GuiSnapshot; later reads return the cached instance.
            get => _GuiSnapshot ??= (JsonTypeInfo<global::Guardian.Server.Service.Models.Gui.GuiSnapshot>)Options.GetTypeInfo(typeof(global::Guardian.Server.Service.Models.Gui.GuiSnapshot));
        }

        private JsonTypeInfo<global::Guardian.Server.Service.Models.Gui.GuiSnapshot> Create_GuiSnapshot(JsonSerializerOptions options)
        {
            // The same converter check as for GuiRmmDiagnostics: a registered custom converter for
            // GuiSnapshot replaces the object description.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Guardian.Server.Service.Models.Gui.GuiSnapshot>(options, out JsonTypeInfo<global::Guardian.Server.Service.Models.Gui.GuiSnapshot> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<global::Guardian.Server.Service.Models.Gui.GuiSnapshot>
                {
                    ObjectCreator = static () => new global::Guardian.Server.Service.Models.Gui.GuiSnapshot(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => GuiSnapshotPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Guardian.Server.Service.Models.Gui.GuiSnapshot).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = GuiSnapshotSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::Guardian.Server.Service.Models.Gui.GuiSnapshot>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            // As with GuiRmmDiagnostics, the metadata is tied to this context whichever branch
            // produced it.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
