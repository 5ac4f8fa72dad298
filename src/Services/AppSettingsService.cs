/*
 * Edits a JSON settings file in place from colon-separated key paths such as
 * "Logging:LogLevel:Default". ChangeAppSettings reads the file once. For each setting it
 * deserializes the current text into a dictionary, lets UpdateJson change the path, and serializes
 * the result, so each setting sees the edits made before it. UpdateJson and UpdateListJson call
 * each other as the path passes through objects and arrays. Each level is deserialized again from
 * the raw JSON text of its parent value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace BrariNia.Services
{
    public sealed class AppSettingsService
    {
        /// <summary>
        /// Stands in for a missing or null value on the path, so walking into it creates a new
        /// nested object.
        /// </summary>
        private const string EmptyJson = "{}";
        /// <param name="source">Full path to source file</param>
        /// <param name="settings">Dictionary of config file settings to edit</param>
        public bool ChangeAppSettings(string source, IEnumerable<KeyValuePair<string, object>> settings, Action<string> callback, string target)
        {
            // The result is written back to source; target only labels the messages. Any exception
            // is reported and turns into false. The write comes last, so the file is unchanged
            // when a setting fails.
            try
            {
                callback($"Starting to edit config files for '{target}'");

                // Read Settings file
                var jsonString = File.ReadAllText(source);

                foreach (var setting in settings)
                {
                    // Untouched values are JsonElement and serialize back as they were; the output
                    // is indented, with non-ASCII characters left unescaped.
                    jsonString = JsonSerializer.Serialize(UpdateJson(setting.Key, setting.Value, jsonString), new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
                }
                File.WriteAllText(source, jsonString);
                callback($"Finished editing config files for '{target}'");
                return true;
            }
            catch (Exception ex)
            {
                callback($"Failed editing config file. Ex={ex}");
                return false;
            }
        }

        /// <summary>
        /// Key "A:B" on {"A":{"B":1}} splits into "A" and "B". It recurses with the raw text
        /// {"B":1} and key "B", and stores the returned dictionary back under "A".
        /// </summary>
        private Dictionary<string, object> UpdateJson(string key, object value, string jsonSegment)
        {
            var currentJson = JsonSerializer.Deserialize<Dictionary<string, object>>(jsonSegment);

            var keys = key.Split(':');
            if (keys.Length > 1)
            {
                // "Name[n]" on a segment that has more after it picks an array element, and -1
                // means no index was given. A non-numeric n makes TryParse yield 0, and a '[' with
                // no ']' throws.
                var collectionIndex = -1;
                var json = keys.First();
                if (json.Contains("["))
                {
                    var collectionIndexString = json.AsSpan().Slice(json.IndexOf("[") + 1).ToString();
                    collectionIndexString = collectionIndexString.AsSpan().Slice(0, collectionIndexString.IndexOf("]")).ToString();
                    int.TryParse(collectionIndexString, out collectionIndex);
                    json = json.AsSpan().Slice(0, json.IndexOf("[")).ToString();
                }

                var nextKey = string.Join(":", keys.Skip(1));
                var nextJsonSegment = currentJson.ContainsKey(json) && currentJson[json] != null ? currentJson[json].ToString() : EmptyJson;

                if (nextJsonSegment.StartsWith("["))
                {
                    currentJson[json] = UpdateListJson(nextKey, value, nextJsonSegment, collectionIndex);
                }
                else
                {
                    currentJson[json] = UpdateJson(nextKey, value, nextJsonSegment);
                }
            }
            else
            {
                // A single segment is stored as given, so brackets in the last segment become part
                // of the key name.
                currentJson[key] = value;
            }
            return currentJson;
        }

        /// <summary>
        /// Edits one element of a JSON array of objects and returns the whole list. An empty or
        /// null array throws. An index of -1 or past the end falls back to the first element, so
        /// "Servers[5]:Url" on a two-element array edits element 0.
        /// </summary>
        private List<Dictionary<string, object>> UpdateListJson(string key, object value, string jsonSegment, int collectionIndex)
        {
            Dictionary<string, object> currentKeyValuePair;
            var jsonList = JsonSerializer.Deserialize<List<Dictionary<string, object>>>(jsonSegment);

            if (jsonList == null || jsonList.Count <= 0)
            {
                throw new Exception("No such parameter found");
            }

            if (collectionIndex >= 0 && jsonList.Count > collectionIndex)
            {
                currentKeyValuePair = jsonList[collectionIndex];
            }
            else
            {
                currentKeyValuePair = jsonList.First();
            }

            var keys = key.Split(':');
            if (keys.Length > 1)
            {
                var nextCollectionIndex = -1;
                var name = keys.First();
                if (name.Contains("["))
                {
                    var collectionIndexString = name.AsSpan().Slice(name.IndexOf("[") + 1).ToString();
                    collectionIndexString = collectionIndexString.AsSpan().Slice(0, collectionIndexString.IndexOf("]")).ToString();
                    int.TryParse(collectionIndexString, out nextCollectionIndex);
                    name = name.AsSpan().Slice(0, name.IndexOf("[")).ToString();
                }

                var nextKey = string.Join(":", keys.Skip(1));
                var nextJsonSegment = currentKeyValuePair.ContainsKey(name) && currentKeyValuePair[name] != null ? currentKeyValuePair[name].ToString() : EmptyJson;

                if (nextJsonSegment.StartsWith("["))
                {
                    currentKeyValuePair[name] = UpdateListJson(nextKey, value, nextJsonSegment, nextCollectionIndex);
                }
                else
                {
                    currentKeyValuePair[name] = UpdateJson(nextKey, value, nextJsonSegment);
                }
            }
            else
            {
                currentKeyValuePair[key] = value;
            }
            // The edited element is changed in place, so the other entries stay as they were.
            return jsonList;
        }
    }
}
