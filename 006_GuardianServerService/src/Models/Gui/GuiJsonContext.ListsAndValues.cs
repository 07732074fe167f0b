using Guardian.EfCore.Models.ClientInfo;
using System;
using System.Collections.Generic;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace Guardian.Server.Service.Models.Gui
{
    [JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, DefaultIgnoreCondition = JsonIgnoreCondition.Never)]
    [JsonSerializable(typeof(GuiSnapshot))]
    [JsonSerializable(typeof(List<GuiDetection>))]
    [JsonSerializable(typeof(List<GuiAcknowledgement>))]
    [JsonSerializable(typeof(List<GuiComputer>))]
    [JsonSerializable(typeof(GuiRmmDiagnostics))]
    [JsonSerializable(typeof(GuiComputerFacts))]
    [GeneratedCode("System.Text.Json.SourceGeneration", "10.0.14.27113")]
    public partial class GuiJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        private JsonTypeInfo<List<ComputerAvProductFact>> Create_ListComputerAvProductFact(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<List<ComputerAvProductFact>>(options, out JsonTypeInfo<List<ComputerAvProductFact>> jsonTypeInfo))
            {
                JsonCollectionInfoValues<List<ComputerAvProductFact>> info = new JsonCollectionInfoValues<List<ComputerAvProductFact>>
                {
                    ObjectCreator = () => [],
                    SerializeHandler = ListComputerAvProductFactSerializeHandler,
                };
                jsonTypeInfo = JsonMetadataServices.CreateListInfo<List<ComputerAvProductFact>, ComputerAvProductFact>(options, info);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private void ListComputerAvProductFactSerializeHandler(Utf8JsonWriter writer, List<ComputerAvProductFact>? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartArray();
            for (int i = 0; i < value.Count; i++)
            {
                ComputerAvProductFactSerializeHandler(writer, value[i]);
            }
            writer.WriteEndArray();
        }

        private JsonTypeInfo<List<ComputerDiskFact>> Create_ListComputerDiskFact(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<List<ComputerDiskFact>>(options, out JsonTypeInfo<List<ComputerDiskFact>> jsonTypeInfo))
            {
                JsonCollectionInfoValues<List<ComputerDiskFact>> info = new JsonCollectionInfoValues<List<ComputerDiskFact>>
                {
                    ObjectCreator = () => [],
                    SerializeHandler = ListComputerDiskFactSerializeHandler,
                };
                jsonTypeInfo = JsonMetadataServices.CreateListInfo<List<ComputerDiskFact>, ComputerDiskFact>(options, info);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        [field: MaybeNull]
        public JsonTypeInfo<List<ComputerDiskFact>> ListComputerDiskFact => field ??= (JsonTypeInfo<List<ComputerDiskFact>>)Options.GetTypeInfo(typeof(List<ComputerDiskFact>));

        private void ListComputerDiskFactSerializeHandler(Utf8JsonWriter writer, List<ComputerDiskFact>? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartArray();
            for (int i = 0; i < value.Count; i++)
            {
                ComputerDiskFactSerializeHandler(writer, value[i]);
            }
            writer.WriteEndArray();
        }

        private JsonTypeInfo<List<ComputerFirewallProductFact>> Create_ListComputerFirewallProductFact(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<List<ComputerFirewallProductFact>>(options, out JsonTypeInfo<List<ComputerFirewallProductFact>> jsonTypeInfo))
            {
                JsonCollectionInfoValues<List<ComputerFirewallProductFact>> info = new JsonCollectionInfoValues<List<ComputerFirewallProductFact>>
                {
                    ObjectCreator = () => [],
                    SerializeHandler = ListComputerFirewallProductFactSerializeHandler,
                };
                jsonTypeInfo = JsonMetadataServices.CreateListInfo<List<ComputerFirewallProductFact>, ComputerFirewallProductFact>(options, info);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        [field: MaybeNull]
        public JsonTypeInfo<List<ComputerFirewallProductFact>> ListComputerFirewallProductFact => field ??= (JsonTypeInfo<List<ComputerFirewallProductFact>>)Options.GetTypeInfo(typeof(List<ComputerFirewallProductFact>));

        private void ListComputerFirewallProductFactSerializeHandler(Utf8JsonWriter writer, List<ComputerFirewallProductFact>? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartArray();
            for (int i = 0; i < value.Count; i++)
            {
                ComputerFirewallProductFactSerializeHandler(writer, value[i]);
            }
            writer.WriteEndArray();
        }

        private JsonTypeInfo<List<GuiAcknowledgement>> Create_ListGuiAcknowledgement(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<List<GuiAcknowledgement>>(options, out JsonTypeInfo<List<GuiAcknowledgement>> jsonTypeInfo))
            {
                JsonCollectionInfoValues<List<GuiAcknowledgement>> info = new JsonCollectionInfoValues<List<GuiAcknowledgement>>
                {
                    ObjectCreator = () => [],
                    SerializeHandler = ListGuiAcknowledgementSerializeHandler,
                };
                jsonTypeInfo = JsonMetadataServices.CreateListInfo<List<GuiAcknowledgement>, GuiAcknowledgement>(options, info);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        [field: MaybeNull]
        public JsonTypeInfo<List<GuiAcknowledgement>> ListGuiAcknowledgement => field ??= (JsonTypeInfo<List<GuiAcknowledgement>>)Options.GetTypeInfo(typeof(List<GuiAcknowledgement>));

        private void ListGuiAcknowledgementSerializeHandler(Utf8JsonWriter writer, List<GuiAcknowledgement>? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartArray();
            for (int i = 0; i < value.Count; i++)
            {
                GuiAcknowledgementSerializeHandler(writer, value[i]);
            }
            writer.WriteEndArray();
        }

        private JsonTypeInfo<List<GuiComponent>> Create_ListGuiComponent(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<List<GuiComponent>>(options, out JsonTypeInfo<List<GuiComponent>> jsonTypeInfo))
            {
                JsonCollectionInfoValues<List<GuiComponent>> info = new JsonCollectionInfoValues<List<GuiComponent>>
                {
                    ObjectCreator = () => [],
                    SerializeHandler = ListGuiComponentSerializeHandler,
                };
                jsonTypeInfo = JsonMetadataServices.CreateListInfo<List<GuiComponent>, GuiComponent>(options, info);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        [field: MaybeNull]
        public JsonTypeInfo<List<GuiComponent>> ListGuiComponent => field ??= (JsonTypeInfo<List<GuiComponent>>)Options.GetTypeInfo(typeof(List<GuiComponent>));

        private void ListGuiComponentSerializeHandler(Utf8JsonWriter writer, List<GuiComponent>? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartArray();
            for (int i = 0; i < value.Count; i++)
            {
                GuiComponentSerializeHandler(writer, value[i]);
            }
            writer.WriteEndArray();
        }

        private JsonTypeInfo<List<GuiComputer>> Create_ListGuiComputer(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter(options, out JsonTypeInfo<List<GuiComputer>> jsonTypeInfo))
            {
                var info = new JsonCollectionInfoValues<List<GuiComputer>>
                {
                    ObjectCreator = () => new List<GuiComputer>(),
                    SerializeHandler = ListGuiComputerSerializeHandler
                };
                jsonTypeInfo = JsonMetadataServices.CreateListInfo<List<GuiComputer>, GuiComputer>(options, info);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        [field: MaybeNull]
        public JsonTypeInfo<List<GuiComputer>> ListGuiComputer => field ??= (JsonTypeInfo<List<GuiComputer>>)Options.GetTypeInfo(typeof(List<GuiComputer>))!;

        private void ListGuiComputerSerializeHandler(Utf8JsonWriter writer, List<GuiComputer>? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartArray();
            for (int i = 0; i < value.Count; i++)
            {
                GuiComputerSerializeHandler(writer, value[i]);
            }
            writer.WriteEndArray();
        }

        private JsonTypeInfo<List<GuiDetection>> Create_ListGuiDetection(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter(options, out JsonTypeInfo<List<GuiDetection>> jsonTypeInfo))
            {
                var info = new JsonCollectionInfoValues<List<GuiDetection>>
                {
                    ObjectCreator = () => new List<GuiDetection>(),
                    SerializeHandler = ListGuiDetectionSerializeHandler
                };
                jsonTypeInfo = JsonMetadataServices.CreateListInfo<List<GuiDetection>, GuiDetection>(options, info);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        [field: MaybeNull]
        public JsonTypeInfo<List<GuiDetection>> ListGuiDetection => field ??= (JsonTypeInfo<List<GuiDetection>>)Options.GetTypeInfo(typeof(List<GuiDetection>))!;

        private void ListGuiDetectionSerializeHandler(Utf8JsonWriter writer, List<GuiDetection>? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartArray();
            for (int i = 0; i < value.Count; i++)
            {
                GuiDetectionSerializeHandler(writer, value[i]);
            }
            writer.WriteEndArray();
        }

        private JsonTypeInfo<List<GuiModule>> Create_ListGuiModule(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<List<GuiModule>>(options, out JsonTypeInfo<List<GuiModule>> jsonTypeInfo))
            {
                JsonCollectionInfoValues<List<GuiModule>> info = new JsonCollectionInfoValues<List<GuiModule>>
                {
                    ObjectCreator = () => [],
                    SerializeHandler = ListGuiModuleSerializeHandler,
                };
                jsonTypeInfo = JsonMetadataServices.CreateListInfo<List<GuiModule>, GuiModule>(options, info);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        [field: MaybeNull]
        public JsonTypeInfo<List<GuiModule>> ListGuiModule => field ??= (JsonTypeInfo<List<GuiModule>>)Options.GetTypeInfo(typeof(List<GuiModule>));

        private void ListGuiModuleSerializeHandler(Utf8JsonWriter writer, List<GuiModule>? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartArray();
            for (int i = 0; i < value.Count; i++)
            {
                GuiModuleSerializeHandler(writer, value[i]);
            }
            writer.WriteEndArray();
        }

        private JsonTypeInfo<List<GuiProtectionStatus>> Create_ListGuiProtectionStatus(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter(options, out JsonTypeInfo<List<GuiProtectionStatus>> jsonTypeInfo))
            {
                var info = new JsonCollectionInfoValues<List<GuiProtectionStatus>>
                {
                    ObjectCreator = () => new List<GuiProtectionStatus>(),
                    SerializeHandler = ListGuiProtectionStatusSerializeHandler
                };
                jsonTypeInfo = JsonMetadataServices.CreateListInfo<List<GuiProtectionStatus>, GuiProtectionStatus>(options, info);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        [field: MaybeNull]
        public JsonTypeInfo<List<GuiProtectionStatus>> ListGuiProtectionStatus => field ??= (JsonTypeInfo<List<GuiProtectionStatus>>)Options.GetTypeInfo(typeof(List<GuiProtectionStatus>))!;

        private void ListGuiProtectionStatusSerializeHandler(Utf8JsonWriter writer, List<GuiProtectionStatus>? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartArray();
            for (int i = 0; i < value.Count; i++)
            {
                GuiProtectionStatusSerializeHandler(writer, value[i]);
            }
            writer.WriteEndArray();
        }

        private JsonTypeInfo<List<string>> Create_ListString(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter(options, out JsonTypeInfo<List<string>> jsonTypeInfo))
            {
                var info = new JsonCollectionInfoValues<List<string>>
                {
                    ObjectCreator = () => new List<string>(),
                    SerializeHandler = ListStringSerializeHandler
                };
                jsonTypeInfo = JsonMetadataServices.CreateListInfo<List<string>, string>(options, info);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        [field: MaybeNull]
        public JsonTypeInfo<List<string>> ListString => field ??= (JsonTypeInfo<List<string>>)Options.GetTypeInfo(typeof(List<string>))!;

        private void ListStringSerializeHandler(Utf8JsonWriter writer, List<string>? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartArray();
            for (int i = 0; i < value.Count; i++)
            {
                writer.WriteStringValue(value[i]);
            }
            writer.WriteEndArray();
        }

        private JsonTypeInfo<DateTime> Create_DateTime(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<DateTime>(options, out JsonTypeInfo<DateTime> jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<DateTime>(options, JsonMetadataServices.DateTimeConverter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        [field: MaybeNull]
        public JsonTypeInfo<DateTime> DateTime => field ??= (JsonTypeInfo<DateTime>)Options.GetTypeInfo(typeof(DateTime))!;

        private JsonTypeInfo<DateTime?> Create_NullableDateTime(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<DateTime?>(options, out JsonTypeInfo<DateTime?> jsonTypeInfo))
            {
                JsonConverter converter = JsonMetadataServices.GetNullableConverter<DateTime>(options);
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<DateTime?>(options, converter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        [field: MaybeNull]
        public JsonTypeInfo<DateTime?> NullableDateTime => field ??= (JsonTypeInfo<DateTime?>)Options.GetTypeInfo(typeof(DateTime?))!;

        private JsonTypeInfo<int> Create_Int32(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<int>(options, out JsonTypeInfo<int> jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<int>(options, JsonMetadataServices.Int32Converter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        [field: MaybeNull]
        public JsonTypeInfo<int> Int32 => field ??= (JsonTypeInfo<int>)Options.GetTypeInfo(typeof(int))!;

        private JsonTypeInfo<int?> Create_NullableInt32(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<int?>(options, out JsonTypeInfo<int?> jsonTypeInfo))
            {
                JsonConverter converter = JsonMetadataServices.GetNullableConverter<int>(options);
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<int?>(options, converter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        [field: MaybeNull]
        public JsonTypeInfo<int?> NullableInt32 => field ??= (JsonTypeInfo<int?>)Options.GetTypeInfo(typeof(int?))!;

        [field: MaybeNull]
        public JsonTypeInfo<long> Int64 => field ??= (JsonTypeInfo<long>)Options.GetTypeInfo(typeof(long))!;
    }
}
