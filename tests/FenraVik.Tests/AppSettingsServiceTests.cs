/*
 * Tests that ChangeAppSettings edits a JSON settings file through colon-separated keys. A missing
 * nested object on the path is created. A "[n]" index changes only that array entry and keeps its
 * siblings. An index into an empty array returns false, leaves the file unchanged and reports a
 * message. Each test works on one temp file, which Dispose deletes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BrariNia.Services;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FenraVik.Tests
{
    public class AppSettingsServiceTests : IDisposable
    {
        private readonly string _file = Path.GetTempFileName();
        private readonly List<string> _messages = new();

        public void Dispose() => File.Delete(_file);

        /// <summary>
        /// The JSON is written to the file before every call, so each call edits known text;
        /// _messages collects whatever the service reports.
        /// </summary>
        private bool Change(string json, string key, object value)
        {
            File.WriteAllText(_file, json);
            return new AppSettingsService().ChangeAppSettings(_file, new[] { new KeyValuePair<string, object>(key, value) }, _messages.Add, "test");
        }

        [Fact]
        public void NestedKeyIsSetAndCreated()
        {
            // Flow has no Api object here, so the service must create it. The second call reads
            // the file back, so its edit builds on the first.
            Assert.True(Change("{\"Flow\":{\"TenantId\":\"old\",\"Keep\":1}}", "Flow:Api:MetadataEndpointAddress", "https://flow/anaxes/"));
            Change(File.ReadAllText(_file), "Flow:TenantId", "t1");

            var json = JObject.Parse(File.ReadAllText(_file));
            Assert.Equal("t1", (string)json["Flow"]["TenantId"]);
            // Keep is checked to prove that siblings on the edited path survive.
            Assert.Equal(1, (int)json["Flow"]["Keep"]);
            Assert.Equal("https://flow/anaxes/", (string)json["Flow"]["Api"]["MetadataEndpointAddress"]);
        }

        [Fact]
        public void IndexedKeyChangesThatEntryAndKeepsTheOthers()
        {
            Assert.True(Change("{\"Serilog\":{\"WriteTo\":[{\"Name\":\"MSSqlServer\",\"Args\":{\"connectionString\":\"old\",\"tableName\":\"Log\"}},{\"Name\":\"Console\"}]}}",
                "Serilog:WriteTo[0]:Args:connectionString", "Data Source=db"));

            var writeTo = (JArray)JObject.Parse(File.ReadAllText(_file))["Serilog"]["WriteTo"];
            Assert.Equal(2, writeTo.Count);
            Assert.Equal("Data Source=db", (string)writeTo[0]["Args"]["connectionString"]);
            Assert.Equal("Log", (string)writeTo[0]["Args"]["tableName"]);
            Assert.Equal("Console", (string)writeTo[1]["Name"]);
        }

        [Fact]
        public void EmptyArrayFailsAndLeavesTheFile()
        {
            const string json = "{\"Serilog\":{\"WriteTo\":[]}}";
            Assert.False(Change(json, "Serilog:WriteTo[0]:Args:connectionString", "x"));

            // The text must match exactly, so a failed edit must not rewrite the file at all.
            Assert.Equal(json, File.ReadAllText(_file));
            Assert.StartsWith("Failed editing config file", _messages[_messages.Count - 1]);
        }
    }
}
