/*
 * Keeps a list of InVision instance records in one JSON file and rewrites the whole file on each
 * change. Add, update and remove each call Load first, change the loaded Datastore in memory,
 * write it back with System.Text.Json, and return the updated object, with the instance list
 * ordered by name. Load creates the folder and an empty Datastore file when they are absent, so
 * callers can start from nothing. A separate private Newtonsoft path rewrites JSON property names
 * recursively.
 */
using System;
using System.IO;
using BrariNia.Models;
using System.Windows;
using Newtonsoft.Json.Linq;
using System.Text.Json;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.ConstrainedExecution;

namespace BrariNia.Services
{
    public sealed class DatastoreService
    {
        /// <summary>
        /// Full path of the JSON file that every method reads and writes.
        /// </summary>
        private string _pathFileName;

        public DatastoreService(string pathFileName)
        {
            _pathFileName = pathFileName;
        }

        public Datastore AddInvisionInstance(InvisionMetaData invisionInstance)
        {
            try
            {
                if (!File.Exists(_pathFileName))
                {
                    // If the file is missing, an empty Datastore is written first, so the Load
                    // call below has something to read.
                    Directory.CreateDirectory(Path.GetDirectoryName(_pathFileName));
                    File.WriteAllText(_pathFileName, JsonSerializer.Serialize(new Datastore()));
                }

                var datastore = Load();

                if (datastore == null)
                {
                    throw new Exception("Failed loading datastore before add.");
                }

                // Each add moves NextPort forward by three, whatever the new record holds; for
                // example 5000 becomes 5003. There is no duplicate check, so adding a name that
                // already exists leaves two records with that name.
                datastore.InVision.NextPort = datastore.InVision.NextPort + 3;

                datastore.InVision.Instances.Add(invisionInstance);

                // The list is replaced with a copy sorted by name, ignoring case, before saving,
                // so "alpha" is written ahead of "Beta".
                datastore.InVision.Instances = datastore.InVision.Instances
                    .OrderBy(i => i.instance, StringComparer.OrdinalIgnoreCase)
                    .ToObservableCollection();

                File.WriteAllText(_pathFileName, JsonSerializer.Serialize(datastore));

                return datastore;
            }
            catch (Exception)
            {
                throw;
            }
        }

        public Datastore UpdateInvisionInstance(InvisionMetaData invisionInstance)
        {
            try
            {
                if (!File.Exists(_pathFileName))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(_pathFileName));
                    File.WriteAllText(_pathFileName, JsonSerializer.Serialize(new Datastore()));
                }

                var datastore = Load();

                if (datastore == null)
                {
                    throw new Exception("Failed loading datastore before add.");
                }

                // The match uses ==, so it is exact and case-sensitive, although sorting ignores
                // case. A record named "Alpha" is not found for "alpha", and the method throws.
                var instance = datastore.InVision.Instances.FirstOrDefault(i => i.instance == invisionInstance.instance);
                if (instance == null)
                {
                    throw new Exception("Failed to replace old metadata for the instance.");
                }

                // Replacing means removing the old record and adding the new one. The new record's
                // position comes from the sort below, not from where the old one was.
                datastore.InVision.Instances.Remove(instance);
                datastore.InVision.Instances.Add(invisionInstance);

                datastore.InVision.Instances = datastore.InVision.Instances
                    .OrderBy(i => i.instance, StringComparer.OrdinalIgnoreCase)
                    .ToObservableCollection();

                File.WriteAllText(_pathFileName, JsonSerializer.Serialize(datastore));

                return datastore;
            }
            catch (Exception)
            {
                throw;
            }
        }

        public Datastore RemoveInvisionInstance(InvisionMetaData invisionInstance)
        {
            try
            {
                // Unlike add and update, remove does not create a missing file. It fails instead.
                if (!File.Exists(_pathFileName))
                {
                    throw new Exception("Failed to remove Invision Instance from configuration, file does not exist.");
                }

                var datastore = Load();

                if (datastore == null)
                {
                    throw new Exception("Failed loading Invision instances before remove.");
                }

                var instance = datastore.InVision.Instances.FirstOrDefault(i => i.instance == invisionInstance.instance);
                // When no record matches, nothing is written and the loaded data is returned
                // unchanged.
                if (instance != null)
                {
                    datastore.InVision.Instances.Remove(instance);
                    File.WriteAllText(_pathFileName, JsonSerializer.Serialize(datastore));
                }

                // This sort runs after the save, so it only affects the returned object.
                datastore.InVision.Instances = datastore.InVision.Instances
                    .OrderBy(i => i.instance, StringComparer.OrdinalIgnoreCase)
                    .ToObservableCollection();

                return datastore;
            }
            catch (Exception)
            {
                throw;
            }
        }

        public Datastore Load()
        {
            try
            {
                var directoryName = Path.GetDirectoryName(_pathFileName);
                if (!Directory.Exists(directoryName))
                {
                    Directory.CreateDirectory(directoryName);
                }

                if (!File.Exists(_pathFileName))
                {
                    File.WriteAllText(_pathFileName, JsonSerializer.Serialize(new Datastore()));
                }

                var options = new JsonSerializerOptions();
                // Matching property names case-insensitively lets files with camelCase or
                // PascalCase keys load into the same model.
                options.PropertyNameCaseInsensitive = true;
                var datastore = JsonSerializer.Deserialize<Datastore>(File.ReadAllText(_pathFileName), options);

                // Every caller receives the instances already sorted by name, ignoring case,
                // whatever order the file holds.
                datastore.InVision.Instances = datastore.InVision.Instances
                    .OrderBy(i => i.instance, StringComparer.OrdinalIgnoreCase)
                    .ToObservableCollection();

                return datastore;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Parses the text with Newtonsoft and returns the renamed tree through JToken.ToString,
        /// which gives indented JSON.
        /// </summary>
        private string CapitalizeDataStoreProperties(string jsonData)
        {
            var data = Newtonsoft.Json.JsonConvert.DeserializeObject<JObject>(jsonData);
            return ProcessJObject(data).ToString();
        }

        /// <summary>
        /// Builds a new object with the same values in the same order, recursing into nested
        /// objects and arrays. Only property names are changed.
        /// </summary>
        private JObject ProcessJObject(JObject obj)
        {
            var result = new JObject();

            foreach (var property in obj.Properties())
            {
                // Upper-cases the first character of each name. An empty property name throws here
                // because there is no character at index 0. Two names that become equal, such as
                // "name" and "Name", make the Add below throw.
                var propertyName = string.Format("{0}{1}", char.ToUpper(property.Name[0]), property.Name.Substring(1));
                // Four connection-string keys also get shorter names. For example,
                // "dataFlowCommandQueueConnectionString" becomes
                // "DataFlowCommandQueueConnectionString", matches the second test and is stored as
                // "WorkerQueue".
                if (string.Equals(propertyName, "BroadcastTopicConnectionString", StringComparison.OrdinalIgnoreCase))
                {
                    propertyName = "BroadcastTopic";
                }
                else if (string.Equals(propertyName, "DataFlowCommandQueueConnectionString", StringComparison.OrdinalIgnoreCase))
                {
                    propertyName = "WorkerQueue";
                }
                else if (string.Equals(propertyName, "SystemWorkerCommandQueueConnectionString", StringComparison.OrdinalIgnoreCase))
                {
                    propertyName = "SystemWorkerQueue";
                }
                else if (string.Equals(propertyName, "DispatcherEventQueueConnectionString", StringComparison.OrdinalIgnoreCase))
                {
                    propertyName = "DispatcherQueue";
                }

                JToken propertyValue = property.Value;

                if (propertyValue.Type == JTokenType.Object)
                {
                    result.Add(propertyName, ProcessJObject((JObject)propertyValue));
                }
                else if (propertyValue.Type == JTokenType.Array)
                {
                    result.Add(propertyName, ProcessJArray((JArray)propertyValue));
                }
                else
                {
                    result.Add(propertyName, propertyValue);
                }
            }

            return result;
        }

        /// <summary>
        /// Keeps array items in their order. Arrays have no names to change, so only objects found
        /// inside them, at any depth, are renamed.
        /// </summary>
        private JArray ProcessJArray(JArray array)
        {
            var result = new JArray();

            foreach (var item in array)
            {
                if (item.Type == JTokenType.Object)
                {
                    result.Add(ProcessJObject((JObject)item));
                }
                else if (item.Type == JTokenType.Array)
                {
                    result.Add(ProcessJArray((JArray)item));
                }
                else
                {
                    result.Add(item);
                }
            }

            return result;
        }
    }
}
