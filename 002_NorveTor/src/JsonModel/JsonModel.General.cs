/*
 * Json.NET converters that write and read two wrapped layouts: a data descriptor as
 * {"<Data_Descriptor>":[{"0":{...}},{"1":{...}}]} and a folder as {folderName:[{fileName:{...}},
 * ...]}. Each array element is a one-property object whose key is an index or a file name and
 * whose value is the element serialized normally. Reading walks the same token sequence by hand,
 * deserializes each inner object with the given serializer, and then drains the reader to its end.
 * Each converter therefore expects a reader that holds only that one value. Both match only the
 * exact types passed to their constructors.
 */
using System;
using System.Linq;

namespace NorveTor.JsonModel
{
    internal class DataDescriptorJsonConverter : Newtonsoft.Json.JsonConverter
    {
        readonly Type[] _types;
        public DataDescriptorJsonConverter(params Type[] types)
        {
            _types = types;
        }

        /// <summary>
        /// The value goes through JToken first, so non-object values are written unchanged. Only a
        /// DataDescriptor gets the wrapped layout; any other object writes nothing.
        /// </summary>
        public override void WriteJson(Newtonsoft.Json.JsonWriter writer, object value, Newtonsoft.Json.JsonSerializer serializer)
        {
            Newtonsoft.Json.Linq.JToken t = Newtonsoft.Json.Linq.JToken.FromObject(value);

            if (t.Type != Newtonsoft.Json.Linq.JTokenType.Object)
            {
                t.WriteTo(writer);
                return;
            }

            int iIndex = 0;
            DataDescriptor values = value as DataDescriptor;
            if (values != null)
            {
                writer.WriteStartObject();
                writer.WritePropertyName("<Data_Descriptor>");

                writer.WriteStartArray();
                foreach (DataDescriptorInfo jFilePair in values.DataArray)
                {
                    writer.WriteStartObject();
                    // The running index becomes the wrapper key. ReadJson ignores it and keeps
                    // array order.
                    writer.WritePropertyName(iIndex.ToString());

                    serializer.Serialize(writer, jFilePair);

                    writer.WriteEndObject();
                    iIndex++;
                }
                writer.WriteEnd();
                writer.WriteEndObject(); // {
            }
        }

        /// <summary>
        /// Expects the reader on the opening brace. The first Read must land on the
        /// &lt;Data_Descriptor&gt; property name, or a JsonSerializationException is thrown.
        /// </summary>
        public override object ReadJson(Newtonsoft.Json.JsonReader reader, Type objectType, object existingValue, Newtonsoft.Json.JsonSerializer serializer)
        {
            DataDescriptor jdValues = new DataDescriptor();

            // {
            ReadAndAssertProperty(reader, "<Data_Descriptor>");
            reader.Read();
            if (reader.TokenType == Newtonsoft.Json.JsonToken.StartArray)
            {
                do
                {
                    if (!reader.Read())
                    {
                        break;
                    }

                    if (reader.TokenType == Newtonsoft.Json.JsonToken.StartObject)
                    {
                        // Two reads move past the index property name onto the inner object's
                        // StartObject.
                        if (!reader.Read()
                              || !reader.Read())
                        {
                            break;
                        }

                        // Read ahead                      
                        if (reader.TokenType == Newtonsoft.Json.JsonToken.StartObject)
                        {
                            DataDescriptorInfo jFile = (DataDescriptorInfo)serializer.Deserialize(reader, typeof(DataDescriptorInfo));                            
                            jdValues.DataArray.Add(jFile);
                            // After Deserialize the reader sits on the inner EndObject, and this
                            // read moves to the wrapper's EndObject. The next pass then reads
                            // either the next wrapper or the EndArray that ends the loop.
                            if (!reader.Read())
                            {
                                break;
                            }
                        }
                    }
                } while (reader.TokenType != Newtonsoft.Json.JsonToken.EndArray);

                // Read ahead
                while (reader.Read())
                {
                    // Do nothing
                }
            }

            return jdValues;
        }

        public override bool CanRead
        {
            get { return true; }
        }

        /// <summary>
        /// Exact type comparison, so subclasses of the registered types are not matched.
        /// </summary>
        public override bool CanConvert(Type objectType)
        {
            return _types.Any(t => t == objectType);
        }

        /// <summary>
        /// Reads one token and requires it to be the named property; running out of tokens or
        /// finding another name throws.
        /// </summary>
        private static void ReadAndAssertProperty(Newtonsoft.Json.JsonReader reader, string propertyName)
        {
            ReadAndAssert(reader);
            if (reader.TokenType != Newtonsoft.Json.JsonToken.PropertyName || reader.Value.ToString() != propertyName)
            {
                throw new Newtonsoft.Json.JsonSerializationException(string.Format("Expected JSON property {0}.", propertyName));
            }
        }

        private static void ReadAndAssert(Newtonsoft.Json.JsonReader reader)
        {
            if (!reader.Read())
            {
                throw new Newtonsoft.Json.JsonSerializationException("Unexpected end.");
            }
        }
    }

    internal class FolderInfoJsonConverter : Newtonsoft.Json.JsonConverter
    {
        readonly Type[] _types;
        public FolderInfoJsonConverter(params Type[] types)
        {
            _types = types;
        }

        /// <summary>
        /// Same JToken check as the descriptor converter. A FolderInfo is written as its Name key
        /// holding an array with one single-key object per file.
        /// </summary>
        public override void WriteJson(Newtonsoft.Json.JsonWriter writer, object value, Newtonsoft.Json.JsonSerializer serializer)
        {
            Newtonsoft.Json.Linq.JToken t = Newtonsoft.Json.Linq.JToken.FromObject(value);

            if (t.Type != Newtonsoft.Json.Linq.JTokenType.Object)
            {
                t.WriteTo(writer);
                return;
            }

            int iIndex = 0;
            FolderInfo values = value as FolderInfo;
            if (values != null)
            {
                writer.WriteStartObject();
                writer.WritePropertyName(values.Name);

                writer.WriteStartArray();
                foreach (JsonFileInfo jFilePair in values.FileSystemInfos)
                {
                    writer.WriteStartObject();
                    // The file name becomes the wrapper key because JsonFileInfo.Name is
                    // JsonIgnore and would otherwise not appear in the output.
                    writer.WritePropertyName(jFilePair.Name);

                    serializer.Serialize(writer, jFilePair, typeof(JsonFileInfo));

                    writer.WriteEndObject();
                    iIndex++;
                }
                writer.WriteEnd();
                writer.WriteEndObject(); // {
            }
        }

        /// <summary>
        /// No assertions here: if the first token after the opening brace is not a property name,
        /// Name stays null and reading carries on.
        /// </summary>
        public override object ReadJson(Newtonsoft.Json.JsonReader reader, Type objectType, object existingValue, Newtonsoft.Json.JsonSerializer serializer)
        {
            FolderInfo jiValues = new FolderInfo();
            // {
            reader.Read();
            if (reader.TokenType == Newtonsoft.Json.JsonToken.PropertyName)
            {
                jiValues.Name = reader.Value as string;
            }
            reader.Read();
            if (reader.TokenType == Newtonsoft.Json.JsonToken.StartArray)
            {
                do
                {
                    if (!reader.Read())
                    {
                        break;
                    }

                    if (reader.TokenType == Newtonsoft.Json.JsonToken.StartObject)
                    {
                        if (!reader.Read())
                        {
                            break;
                        }
                        // Check property
                        string sFileName = string.Empty;
                        if (reader.TokenType == Newtonsoft.Json.JsonToken.PropertyName)
                        {
                            sFileName = reader.Value as string;
                        }
                        // Read ahead                      
                        reader.Read();
                        if (reader.TokenType == Newtonsoft.Json.JsonToken.StartObject)
                        {
                            JsonFileInfo jFile = (JsonFileInfo)serializer.Deserialize(reader, typeof(JsonFileInfo));
                            // Restores the name from the wrapper key, since the inner object never
                            // carries it.
                            jFile.Name = sFileName;
                            jiValues.FileSystemInfos.Add(jFile);
                            if (!reader.Read())
                            {
                                break;
                            }
                        }
                    }
                } while (reader.TokenType != Newtonsoft.Json.JsonToken.EndArray);

                // Read ahead
                while (reader.Read())
                {
                    // Do nothing
                }
            }

            return jiValues;
        }

        public override bool CanRead
        {
            get { return true; }
        }

        public override bool CanConvert(Type objectType)
        {
            return _types.Any(t => t == objectType);
        }
    }
}
