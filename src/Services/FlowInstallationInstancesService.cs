/*
 * Keeps a list of flow instances as a JSON array in one file, and the file is the only state:
 * nothing is cached between calls. Add, Update and Remove each read the whole list through Load,
 * change it in memory, write the whole list back and return it as an observable collection.
 * Instances are matched by Name alone. Load creates the file with an empty array when it is
 * missing, so a first Add or Update starts from an empty list.
 */
using BrariNia.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;

namespace BrariNia.Services
{
    public sealed class FlowInstallationInstancesService
    {
        /// <summary>
        /// Path of the JSON file, which every call reads fresh.
        /// </summary>
        string _pathFileName;

        public FlowInstallationInstancesService(string pathFileName)
        {
            _pathFileName = pathFileName;
        }

        public ObservableCollection<FlowInstance>? Add(FlowInstance flowInstance)
        {
            try
            {
                if (!System.IO.File.Exists(_pathFileName)) System.IO.File.WriteAllText(_pathFileName, JsonSerializer.Serialize(new List<FlowInstance>()));
                List<FlowInstance>? currentFlows = Load();

                // Deserialize yields null when the file holds the JSON literal null, so the result
                // is checked before use.
                if (currentFlows == null) throw new Exception("Failed loading Flow instances before add.");

                // No Name check is made here, so two entries with the same Name can be stored, and
                // Update and Remove then act only on the first.
                currentFlows.Add(flowInstance);

                System.IO.File.WriteAllText(_pathFileName, JsonSerializer.Serialize(currentFlows));

                return currentFlows.ToObservableCollection();
            }
            catch (Exception)
            {
                throw;
            }
        }

        public ObservableCollection<FlowInstance>? Update(FlowInstance flowInstance)
        {
            try
            {
                if (!System.IO.File.Exists(_pathFileName)) System.IO.File.WriteAllText(_pathFileName, JsonSerializer.Serialize(new List<FlowInstance>()));
                List<FlowInstance>? currentFlows = Load();

                if (currentFlows == null) throw new Exception("Failed loading Flow instances before add.");

                FlowInstance? oldFlow = currentFlows.FirstOrDefault(i => i.Name == flowInstance.Name);

                // Updating an instance that is not stored fails rather than adding it.
                if (oldFlow == null) throw new Exception("Failed to replace old metadata for the instance.");

                currentFlows.Remove(oldFlow);

                // The replacement is appended, so an updated entry moves to the end: updating A in
                // [A, B, C] writes [B, C, A].
                currentFlows.Add(flowInstance);

                System.IO.File.WriteAllText(_pathFileName, JsonSerializer.Serialize(currentFlows));

                return currentFlows.ToObservableCollection();
            }
            catch (Exception)
            {
                throw;
            }
        }

        public ObservableCollection<FlowInstance>? Remove(FlowInstance flowInstance)
        {
            try
            {
                // Unlike the other calls, a missing file is an error here rather than being
                // created.
                if (!System.IO.File.Exists(_pathFileName)) throw new Exception("Failed to remove Flow Instance from configuration, file does not exist.");
                List<FlowInstance>? currentFlows = Load();

                if (currentFlows == null) throw new Exception("Failed loading Flow instances before remove.");

                FlowInstance? item = currentFlows.FirstOrDefault(i => i.Name == flowInstance.Name);

                // An unknown Name is not an error: the file is left unwritten and the current list
                // is returned.
                if (item != null)
                {
                    currentFlows.Remove(item);
                    System.IO.File.WriteAllText(_pathFileName, JsonSerializer.Serialize(currentFlows));
                }

                return currentFlows.ToObservableCollection();
            }
            catch (Exception)
            {
                throw;
            }
        }

        public List<FlowInstance>? Load()
        {
            try
            {
                if (!System.IO.File.Exists(_pathFileName)) System.IO.File.WriteAllText(_pathFileName, JsonSerializer.Serialize(new List<FlowInstance>()));
                // Reads the whole file on every call, and malformed JSON surfaces as a
                // JsonException through the rethrowing catch.
                return JsonSerializer.Deserialize<List<FlowInstance>>(System.IO.File.ReadAllText(_pathFileName));
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
