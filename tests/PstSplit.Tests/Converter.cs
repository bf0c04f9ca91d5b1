using System.Reflection;
using System.Runtime.CompilerServices;
using LicenseApi;
using PstSplit.ToolDetails;
using PstSplit.ViewModels;

namespace PstSplit.Tests
{
    /// <summary>
    /// Creates SplittingViewModel as StartProcess leaves it (its constructor starts processing on the
    /// WPF dispatcher) and calls the converter that ProcessFiles calls for an option.
    /// </summary>
    internal static class Converter
    {
        public static SplittingViewModel Create(string destinationPath, ExportOptions options = null)
        {
            // GetUninitializedObject runs no constructor, so only the four fields set below hold
            // values; any other field a converter reads keeps its default.
            var model = (SplittingViewModel)RuntimeHelpers.GetUninitializedObject(typeof(SplittingViewModel));
            Set(model, "_options", options ?? new ExportOptions());
            Set(model, "_destinationPath", destinationPath);
            Set(model, "_cts", new CancellationTokenSource());
            // The stub licence controller always answers __Version_Trial, which equals Demo, so
            // _isDemoVersion is always true here and the tests expect the first 10 records only.
            ToolVersion status = new LicenseController(CToolDetails.ToolId, CToolDetails.ToolName).GetLicenceStatus(150000);
            Set(model, "_isDemoVersion", status == ToolVersion.Demo);
            return model;
        }

        public static object Call(SplittingViewModel model, string method, params object[] arguments)
        {
            try
            {
                // Only non-public instance methods are found; any other name makes GetMethod
                // return null, and Invoke then throws NullReferenceException.
                object result = typeof(SplittingViewModel)
                    .GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(model, arguments);
                // An async converter is waited on here, so a test gets its result or its
                // exception, not a Task.
                return result is Task task ? Wait(task) : result;
            }
            catch (TargetInvocationException ex)
            {
                // Rethrown so that Assert.Throws sees the converter's own exception type, not
                // TargetInvocationException.
                throw ex.InnerException;
            }
        }

        /// <summary>Runs the converter for one JSON file into the folder and returns the output path.</summary>
        public static string Run(string method, string jsonFile, string extension, ExportOptions options = null)
        {
            string folder = Path.GetDirectoryName(jsonFile);
            // The output sits next to the input as "out" plus the extension, for example
            // people.json gives out.dbf in the same folder.
            string output = Path.Combine(folder, "out" + extension);
            Action<int, int> progress = (current, total) => { };
            Call(Create(folder, options), method, jsonFile, output, progress);
            return output;
        }

        /// <summary>A JSON array of 12 records in a new folder, each with the extra members given; the demo converts the first 10.</summary>
        public static string WriteRecords(string extraMembers = "")
        {
            // A new folder for each call keeps one test's outputs, such as the out_*.dbf files,
            // apart from another's.
            string folder = Path.Combine(Path.GetTempPath(), "pstsplit-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, "people.json");
            // With extraMembers ", \"zip\": \"01234\"", record 3 is {"id": 3, "name": "Name 3",
            // "city": "City3", "zip": "01234"}.
            var records = Enumerable.Range(1, 12).Select(i =>
                $"{{\"id\": {i}, \"name\": \"Name {i}\", \"city\": \"City{i}\"{extraMembers}}}");
            File.WriteAllText(path, "[" + string.Join(",\n", records) + "]");
            return path;
        }

        private static object Wait(Task task)
        {
            task.GetAwaiter().GetResult();
            // Gives Result when the task's runtime type has that property, else null.
            return task.GetType().GetProperty("Result")?.GetValue(task);
        }

        private static void Set(object target, string field, object value)
        {
            // The name must match a private instance field of SplittingViewModel exactly;
            // otherwise GetField returns null.
            typeof(SplittingViewModel).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);
        }
    }
}
