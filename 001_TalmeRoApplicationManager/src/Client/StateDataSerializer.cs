/*
 * Converts StateData trees to and from JSON objects of the form {"type": name, "value": scalar} or
 * {"type": name, "children": [...]}. Write always emits "type" first, because Read rejects an
 * object whose first property is anything else. String, Int, Bool and Null carry a value;
 * Undefined, Dictionary and List carry children. Each child is written and read through the same
 * options, so this converter handles nested children recursively.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using TalmeRo.ApplicationManager.Common;

namespace TalmeRo.ApplicationManager.Client
{
    public class StateDataSerializer : JsonConverter<StateData>
    {
        public override StateData Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType != JsonTokenType.StartObject)
            {
                throw new JsonException("Expected StartObject token.");
            }

            SupportedElementType elementType = SupportedElementType.Undefined;
            object? elementValue = null;
            // Starts empty rather than null, so a result without a children property has an empty
            // list.
            List<StateData>? childElements = new List<StateData>();

            // Skip the StartObject and read the first token which must be the "type" property.
            reader.Read();
            if (reader.TokenType != JsonTokenType.PropertyName || reader.GetString() != "type")
            {
                throw new JsonException("type property is expected as first property.");
            }

            reader.Read();
            var typeString = reader.GetString();
            // Parsing is case-sensitive and expects the enum name that Write produces, e.g. "Int".
            // Enum.TryParse also accepts numeric strings.
            if (!Enum.TryParse<SupportedElementType>(typeString, out elementType))
            {
                throw new JsonException($"Invalid Type value: {typeString}");
            }

            // Reads properties until this object's own closing brace. Nested objects inside
            // children are consumed by the recursive calls, so any EndObject seen here belongs to
            // this object.
            while (reader.Read())
            {
                if (reader.TokenType == JsonTokenType.EndObject)
                {
                    break;
                }

                if (reader.TokenType == JsonTokenType.PropertyName)
                {
                    string propertyName = reader.GetString();
                    reader.Read();

                    switch (propertyName)
                    {
                        case "value":
                            // A JSON null leaves the value null whatever the type; continue moves
                            // on to the next property.
                            if (reader.TokenType == JsonTokenType.Null)
                            {
                                elementValue = null;
                                continue;
                            }

                            // Container and unrecognised types ignore any value; their content
                            // comes only from children.
                            switch (elementType)
                            {
                                case SupportedElementType.Undefined:
                                    elementValue = null;
                                    break;
                                case SupportedElementType.Dictionary:
                                    elementValue = null;
                                    break;
                                case SupportedElementType.List:
                                    elementValue = null;
                                    break;
                                case SupportedElementType.String:
                                    // GetString throws InvalidOperationException when the token is
                                    // not a string, and GetBoolean does the same for tokens that
                                    // are not true or false.
                                    elementValue = reader.GetString();
                                    break;
                                case SupportedElementType.Int:
                                    // GetInt32 also throws if the number is fractional or outside
                                    // the Int32 range, e.g. 3.5 or 3000000000.
                                    if (reader.TokenType != JsonTokenType.Number)
                                    {
                                        throw new JsonException("Expected Number token for Int type.");
                                    }

                                    elementValue = reader.GetInt32();
                                    break;
                                case SupportedElementType.Bool:
                                    elementValue = reader.GetBoolean();
                                    break;
                                case SupportedElementType.Null:
                                    elementValue = null;
                                    break;
                                default:
                                    elementValue = null;
                                    break;
                            }

                            break;

                        case "children":
                            if (reader.TokenType != JsonTokenType.StartArray)
                            {
                                throw new JsonException("Expected StartArray for childElements.");
                            }

                            while (reader.Read())
                            {
                                if (reader.TokenType == JsonTokenType.EndArray)
                                {
                                    break;
                                }

                                // Deserializing through options sends each child back into this
                                // converter; children that come back null are dropped.
                                var childElement = JsonSerializer.Deserialize<StateData>(ref reader, options);
                                if (childElement != null)
                                {
                                    childElements.Add(childElement);
                                }
                            }

                            break;

                        default:
                            // Unknown properties are skipped whole, including any nested objects
                            // or arrays.
                            reader.Skip();
                            continue;
                    }
                }
            }

            return new StateData
            {
                ElementType = elementType,
                ElementValue = elementValue,
                ChildElements = childElements,
            };
        }

        public override void Write(Utf8JsonWriter writer, StateData value, JsonSerializerOptions options)
        {
            writer.WriteStartObject();

            // Written as the enum name so that Read's TryParse gets the same value back.
            writer.WriteString("type", value.ElementType.ToString());

            switch (value.ElementType)
            {
                case SupportedElementType.Null:
                    writer.WriteNull("value");
                    break;

                case SupportedElementType.String:
                    // A value whose runtime type does not match the declared type is written as
                    // null. For example, Int with ElementValue "5" gives "value": null, and Read
                    // then leaves ElementValue null.
                    if (value.ElementValue is string stringValue)
                    {
                        writer.WriteString("value", stringValue);
                    }
                    else
                    {
                        writer.WriteNull("value");
                    }

                    break;

                case SupportedElementType.Int:
                    if (value.ElementValue is int intValue)
                    {
                        writer.WriteNumber("value", intValue);
                    }
                    else
                    {
                        writer.WriteNull("value");
                    }

                    break;

                case SupportedElementType.Bool:
                    if (value.ElementValue is bool boolValue)
                    {
                        writer.WriteBoolean("value", boolValue);
                    }
                    else
                    {
                        writer.WriteNull("value");
                    }

                    break;

                // Containers write only children, so any ElementValue they hold is dropped.
                case SupportedElementType.Undefined:
                case SupportedElementType.Dictionary:
                case SupportedElementType.List:
                    {
                        writer.WritePropertyName("children");
                        writer.WriteStartArray();
                        foreach (var childElement in value.ChildElements)
                        {
                            JsonSerializer.Serialize(writer, childElement, options);
                        }

                        writer.WriteEndArray();
                        break;
                    }
            }

            writer.WriteEndObject();
        }
    }
}
