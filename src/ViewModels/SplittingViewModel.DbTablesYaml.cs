/*
 * Turns parsed JSON into rows for SQLite tables, and separately converts a JSON file into a YAML
 * file, repairing malformed text when strict parsing fails. For the database path,
 * BuildDbTablesFromJson walks the document and picks one of three outcomes for each part: a
 * single-row table for an object with scalar fields, a multi-row table for an array, or recursion
 * into a container. Helpers then derive column names, column types, escaped identifiers, table
 * names and storable values from those rows. For the YAML path, ConvertJsonToYaml reads the file
 * as strict UTF-8 and parses it, falling back to RepairMalformedJsonForYaml's chain of text
 * passes. It then builds a plain dictionary and list tree and serializes it with YamlDotNet,
 * sharing _yamlCurrentRow with ConvertJsonElementToObject, so that counter must be reset before
 * each conversion. Most steps let OperationCanceledException pass through unwrapped and wrap other
 * errors in InvalidOperationException with a step-specific message.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using YamlDotNet.Serialization;

namespace PstSplit.ViewModels
{
	public partial class SplittingViewModel : PstSplit.Core.ViewModelBase
	{
		/// <summary>
		/// Converts one JSON text into a list of tables whose rows are name-to-value dictionaries.
		/// Blank text and a null root give an empty list. An object root with at least one scalar
		/// property becomes a single-row table named after the file, and other object roots are
		/// split per property. An array root becomes a table named Data, and a scalar root becomes
		/// a Data table with one JsonValue row. Example:
		/// {"users":[{"id":1},{"id":2}],"meta":{"v":1}} yields a two-row users table and a one-row
		/// meta table.
		/// </summary>
		private List<JsonTable> BuildDbTablesFromJson(string json, string fileName)
		{
			try
			{
				ThrowIfStopped();

				var tables = new List<JsonTable>();
				if (string.IsNullOrWhiteSpace(json))
				{
					return tables;
				}

				// Comments and trailing commas are tolerated here; any other syntax error surfaces
				// as JsonException.
				using var document = JsonDocument.Parse(json, new JsonDocumentOptions
				{
					AllowTrailingCommas = true,
					CommentHandling = JsonCommentHandling.Skip
				});

				var root = document.RootElement;
				if (root.ValueKind == JsonValueKind.Null)
				{
					return tables;
				}

				if (root.ValueKind == JsonValueKind.Object)
				{
					// An empty object such as {} produces no tables rather than a table with no
					// columns.
					if (!root.EnumerateObject().Any())
					{
						return tables;
					}

					// When the root holds any scalar, the whole root is one record: its nested
					// arrays and objects end up as raw JSON text in that row instead of becoming
					// tables.
					if (IsRecordObject(root))
					{
						// The file name is used as given here, not passed through
						// SanitizeDbTableName like nested record names below.
						var table = new JsonTable
						{
							Name = string.IsNullOrWhiteSpace(fileName) ? "Data" : fileName
						};

						table.Rows.Add(ConvertObjectToRow(root));
						tables.Add(table);
						return tables;
					}

					// Reaching this loop means every property is an array or an object, because
					// IsRecordObject returned false, so no scalar value is skipped.
					foreach (var property in root.EnumerateObject())
					{
						ThrowIfStopped();

						var value = property.Value;

						if (value.ValueKind == JsonValueKind.Array)
						{
							// Array properties keep their raw property name; only record objects
							// pass through SanitizeDbTableName.
							AddArrayAsTables(tables, value, property.Name);
						}
						else if (value.ValueKind == JsonValueKind.Object)
						{
							if (IsRecordObject(value))
							{
								var table = new JsonTable
								{
									Name = SanitizeDbTableName(property.Name)
								};

								table.Rows.Add(ConvertObjectToRow(value));
								tables.Add(table);
							}
							else
							{
								// An object holding only arrays and objects is flattened: its
								// children become sibling tables in the same list, not tables
								// prefixed with this property's name.
								AddNestedObjectTables(tables, value, property.Name);
							}
						}
					}

					return tables;
				}

				if (root.ValueKind == JsonValueKind.Array)
				{
					if (root.GetArrayLength() == 0)
					{
						return tables;
					}

					AddArrayAsTables(tables, root, "Data");
					return tables;
				}

				// Strings, numbers and booleans at the root reach here and become one row with a
				// single JsonValue column.
				var scalarTable = new JsonTable
				{
					Name = "Data"
				};

				scalarTable.Rows.Add(new Dictionary<string, object?>
				{
					["JsonValue"] = ConvertJsonElementValue(root)
				});

				tables.Add(scalarTable);

				return tables;
			}
			catch (OperationCanceledException)
			{
				throw;
			}
			catch (JsonException)
			{
				throw;
			}
			catch (Exception ex)
			{
				throw new InvalidOperationException(
					"Failed to build records from '" + fileName + "'.",
					ex);
			}
		}


		/// <summary>
		/// Turns one JSON array into one table, appended to the list, with one row per item. Object
		/// items become rows keyed by their property names. Any other item, including a nested
		/// array, becomes a row with only a JsonValue column, so a mixed array gives rows with
		/// different keys that GetDbColumnNames later unites. Example: [{"a":1},5] gives rows {a:1}
		/// and {JsonValue:5}. Empty or non-array input adds nothing.
		/// </summary>
		private void AddArrayAsTables(List<JsonTable> tables, JsonElement array, string tableName)
		{
			try
			{
				ThrowIfStopped();

				if (array.ValueKind != JsonValueKind.Array)
				{
					return;
				}

				if (array.GetArrayLength() == 0)
				{
					return;
				}

				var normalTable = new JsonTable
				{
					Name = string.IsNullOrWhiteSpace(tableName) ? "Data" : tableName
				};

				foreach (var item in array.EnumerateArray())
				{
					ThrowIfStopped();

					if (item.ValueKind == JsonValueKind.Object)
					{
						normalTable.Rows.Add(ConvertObjectToRow(item));
					}
					else if (item.ValueKind == JsonValueKind.Array)
					{
						// A nested array is not expanded into another table;
						// ConvertJsonElementValue returns its raw JSON text for the JsonValue
						// cell.
						normalTable.Rows.Add(new Dictionary<string, object?>
						{
							["JsonValue"] = ConvertJsonElementValue(item)
						});
					}
					else
					{
						normalTable.Rows.Add(new Dictionary<string, object?>
						{
							["JsonValue"] = ConvertJsonElementValue(item)
						});
					}
				}

				if (normalTable.Rows.Count > 0)
				{
					tables.Add(normalTable);
				}
			}
			catch (OperationCanceledException)
			{
				throw;
			}
			catch (Exception ex)
			{
				throw new InvalidOperationException(
					"Failed to process JSON array '" + tableName + "'.",
					ex);
			}
		}


		/// <summary>
		/// Recursively walks an object whose properties are all containers, adding a table for each
		/// array and for each object that has a scalar property, and descending into the rest. A
		/// record's table takes the property name as given, falling back to the parent's name when
		/// that is blank. Names are not checked against tables already in the list, so the same
		/// property name at two places yields two tables with that name.
		/// </summary>
		private void AddNestedObjectTables(List<JsonTable> tables, JsonElement element, string tableName)
		{
			try
			{
				ThrowIfStopped();

				foreach (var property in element.EnumerateObject())
				{
					ThrowIfStopped();

					if (property.Value.ValueKind == JsonValueKind.Array)
					{
						AddArrayAsTables(tables, property.Value, property.Name);
					}
					else if (property.Value.ValueKind == JsonValueKind.Object)
					{
						if (IsRecordObject(property.Value))
						{
							var table = new JsonTable
							{
								Name = string.IsNullOrWhiteSpace(property.Name)
									? tableName
									: property.Name
							};

							table.Rows.Add(ConvertObjectToRow(property.Value));
							tables.Add(table);
						}
						else
						{
							AddNestedObjectTables(tables, property.Value, property.Name);
						}
					}
				}
			}
			catch (OperationCanceledException)
			{
				throw;
			}
			catch (Exception ex)
			{
				throw new InvalidOperationException(
					"Failed to process nested JSON object '" + tableName + "'.",
					ex);
			}
		}


		/// <summary>
		/// Treats an object as a record when at least one property holds a string, number, boolean
		/// or null. Objects whose properties are all arrays or objects, and empty objects, count as
		/// containers. Example: {"items":[1],"count":2} is a record because of count, while
		/// {"a":{},"b":[]} is not. Non-object input returns false.
		/// </summary>
		private bool IsRecordObject(JsonElement element)
		{
			try
			{
				if (element.ValueKind != JsonValueKind.Object)
				{
					return false;
				}

				foreach (var property in element.EnumerateObject())
				{
					if (property.Value.ValueKind != JsonValueKind.Array
						&& property.Value.ValueKind != JsonValueKind.Object)
					{
						return true;
					}
				}

				return false;
			}
			catch (Exception ex)
			{
				throw new InvalidOperationException(
					"Failed to identify JSON record.",
					ex);
			}
		}


		/// <summary>
		/// Copies each property into a row through ConvertJsonElementValue, so nested containers
		/// become JSON text. The dictionary ignores case: for {"Id":1,"id":2} the second assignment
		/// overwrites the first, leaving one entry under the key Id with the value 2.
		/// </summary>
		private Dictionary<string, object?> ConvertObjectToRow(JsonElement element)
		{
			try
			{
				ThrowIfStopped();

				var row = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);

				foreach (var property in element.EnumerateObject())
				{
					ThrowIfStopped();

					row[property.Name] = ConvertJsonElementValue(property.Value);
				}

				return row;
			}
			catch (OperationCanceledException)
			{
				throw;
			}
			catch (Exception ex)
			{
				throw new InvalidOperationException(
					"Failed to convert JSON object to database row.",
					ex);
			}
		}


		/// <summary>
		/// Maps a JSON value to a cell value: null and undefined to null, strings and booleans to
		/// their .NET values, objects and arrays to their raw JSON text. Numbers try Int64 first,
		/// then decimal, then double, keeping the raw text only when none fits. Example: 42 gives a
		/// long, 1.5 gives the decimal 1.5, and 12345678901234567890, too large for Int64, gives a
		/// decimal.
		/// </summary>
		private object? ConvertJsonElementValue(JsonElement element)
		{
			try
			{
				ThrowIfStopped();

				switch (element.ValueKind)
				{
					case JsonValueKind.Undefined:
					case JsonValueKind.Null:
						return null;

					case JsonValueKind.String:
						return element.GetString();

					case JsonValueKind.True:
						return true;

					case JsonValueKind.False:
						return false;

					case JsonValueKind.Number:
						if (element.TryGetInt64(out var longValue))
						{
							return longValue;
						}

						if (element.TryGetDecimal(out var decimalValue))
						{
							return decimalValue;
						}

						if (element.TryGetDouble(out var doubleValue))
						{
							return doubleValue;
						}

						return element.GetRawText();

					case JsonValueKind.Object:
					case JsonValueKind.Array:
						return element.GetRawText();

					default:
						return element.GetRawText();
				}
			}
			catch (OperationCanceledException)
			{
				throw;
			}
			catch (Exception ex)
			{
				throw new InvalidOperationException(
					"Failed to convert JSON value.",
					ex);
			}
		}


		/// <summary>
		/// Creates a JsonData table with one TEXT column named JsonValue. A plain CREATE TABLE
		/// fails if a table of that name already exists, and that error reaches the caller wrapped
		/// in InvalidOperationException.
		/// </summary>
		private void CreateEmptyJsonTable(SqliteConnection connection)
		{
			try
			{
				ThrowIfStopped();

				using (var command = connection.CreateCommand())
				{
					command.CommandText = "CREATE TABLE \"JsonData\" (\"JsonValue\" TEXT);";
					command.ExecuteNonQuery();
				}
			}
			catch (OperationCanceledException)
			{
				throw;
			}
			catch (Exception ex)
			{
				throw new InvalidOperationException(
					"Failed to create empty JSON table.",
					ex);
			}
		}


		/// <summary>
		/// In-memory counterpart of the SQLite overload, using the same JsonData table name and
		/// JsonValue column name.
		/// </summary>
		private DataTable CreateEmptyJsonTable()
		{
			var table = new DataTable("JsonData");
			EnsureColumnExists(table, "JsonValue");
			return table;
		}


		/// <summary>
		/// Picks one storage type for a column by asking GetSQLiteType about each non-null value.
		/// Rows that are null, lack the column or hold null are skipped. The first type seen is
		/// kept until a different one appears, and then the answer is TEXT at once. A column with
		/// no non-null values is also TEXT. Example: values 1, null, 2 give the type reported for
		/// long, while 1 and "x" give TEXT.
		/// </summary>
		private string GetDbColumnType(List<Dictionary<string, object?>> rows, string column)
		{
			string? finalType = null;

			foreach (var row in rows)
			{
				// TryGetValue uses each row's own comparer. Rows from ConvertObjectToRow therefore
				// match column names without regard to case, while JsonValue rows, built with the
				// default comparer, match exactly.
				if (row == null || !row.TryGetValue(column, out var value) || value == null)
				{
					continue;
				}

				string valueType = GetSQLiteType(value);

				if (finalType == null)
				{
					finalType = valueType;
				}
				else if (finalType != valueType)
				{
					return "TEXT";
				}
			}

			return finalType ?? "TEXT";
		}


		/// <summary>
		/// Collects the union of row keys in first-seen order, comparing names without regard to
		/// case. Example: rows {id,name} and {ID,age} give id, name, age, keeping the spelling of
		/// the first occurrence.
		/// </summary>
		private List<string> GetDbColumnNames(List<Dictionary<string, object?>> rows)
		{
			try
			{
				var columns = new List<string>();
				var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

				foreach (var row in rows)
				{
					ThrowIfStopped();

					if (row == null)
					{
						continue;
					}

					foreach (var key in row.Keys)
					{
						// A blank key is reported as Column, the same name EscapeDbIdentifier
						// gives a blank identifier.
						var columnName = string.IsNullOrWhiteSpace(key)
							? "Column"
							: key;

						if (seen.Add(columnName))
						{
							columns.Add(columnName);
						}
					}
				}

				return columns;
			}
			catch (OperationCanceledException)
			{
				throw;
			}
			catch (Exception ex)
			{
				throw new InvalidOperationException(
					"Failed to determine SQLite column names.",
					ex);
			}
		}


		/// <summary>
		/// Doubles each double quote so the name can sit inside a double-quoted SQLite identifier;
		/// the caller adds the surrounding quotes. Example: a"b becomes a""b, to be written as
		/// "a""b". A blank name becomes Column.
		/// </summary>
		private string EscapeDbIdentifier(string name)
		{
			try
			{
				if (string.IsNullOrWhiteSpace(name))
				{
					return "Column";
				}

				return name.Replace("\"", "\"\"");
			}
			catch (Exception ex)
			{
				throw new InvalidOperationException(
					"Failed to escape SQLite identifier.",
					ex);
			}
		}


		/// <summary>
		/// Builds a table name from letters, digits and underscores only, replacing every other
		/// character with one underscore. A name that starts with a digit gets a Table_ prefix, and
		/// a blank name becomes Data. Example: "9 lives!" becomes Table_9_lives_.
		/// char.IsLetterOrDigit also accepts non-ASCII letters, so those are kept.
		/// </summary>
		private string SanitizeDbTableName(string name)
		{
			string result;

			try
			{
				if (string.IsNullOrWhiteSpace(name))
				{
					return "Data";
				}

				var sb = new StringBuilder();

				foreach (var item in name)
				{
					if (char.IsLetterOrDigit(item) || item == '_')
					{
						sb.Append(item);
					}
					else
					{
						sb.Append('_');
					}
				}

				var value = sb.ToString();

				// value has one character per input character and the input was not blank, so
				// value[0] below is in range.
				if (string.IsNullOrWhiteSpace(value))
				{
					value = "Data";
				}

				if (char.IsDigit(value[0]))
				{
					value = "Table_" + value;
				}

				result = value;
			}
			catch (Exception ex)
			{
				throw new InvalidOperationException(
					"Failed to create SQLite table name.",
					ex);
			}

			return result;
		}


		/// <summary>
		/// Turns a .NET value into something a SQLite parameter can hold. Null becomes DBNull.Value
		/// and booleans become 1 or 0. Dates and times become invariant-culture text, built-in
		/// numeric types and strings pass through, and anything else is stored as its ToString
		/// text.
		/// </summary>
		private object GetDbValue(object? value)
		{
			try
			{
				if (value == null || value == DBNull.Value)
				{
					return DBNull.Value;
				}

				if (value is bool boolValue)
				{
					return boolValue ? 1 : 0;
				}

				if (value is DateTime dateTimeValue)
				{
					// Fractional seconds and the DateTime kind are not written; only the clock
					// reading to the second is kept.
					return dateTimeValue.ToString(
						"yyyy-MM-dd HH:mm:ss",
						CultureInfo.InvariantCulture);
				}

				if (value is DateTimeOffset dateTimeOffsetValue)
				{
					// The zzz part appends the offset, such as +02:00, so equal clock readings in
					// different zones stay distinguishable.
					return dateTimeOffsetValue.ToString(
						"yyyy-MM-dd HH:mm:ss zzz",
						CultureInfo.InvariantCulture);
				}

				if (value is TimeSpan timeSpanValue)
				{
					return timeSpanValue.ToString();
				}

				if (value is byte
					|| value is sbyte
					|| value is short
					|| value is ushort
					|| value is int
					|| value is uint
					|| value is long
					|| value is ulong
					|| value is float
					|| value is double
					|| value is decimal)
				{
					return value;
				}

				if (value is string textValue)
				{
					return textValue;
				}

				return value.ToString() ?? "";
			}
			catch (Exception ex)
			{
				throw new InvalidOperationException(
					"Failed to convert value to SQLite value.",
					ex);
			}
		}

		/// <summary>
		/// Reads a JSON file and writes it as YAML to outputFile, returning true on success.
		/// OperationCanceledException propagates; other failures are logged and return false.
		/// Reading is strict UTF-8, parsing falls back to RepairMalformedJsonForYaml, and the
		/// document becomes dictionaries and lists that YamlDotNet serializes. In the demo version,
		/// arrays are cut to DemoRowLimit items. progress receives a single call at the end, with
		/// the exported row count as both arguments.
		/// </summary>
		private bool ConvertJsonToYaml(
	string jsonFile,
	string outputFile,
	Action<int, int>? progress)
		{
			// The counter is shared with ConvertJsonElementToObject and grows during conversion.
			// Resetting it here first stops a previous file's count from cutting this file's demo
			// output short.
			_yamlCurrentRow = 0;

			try
			{
				ThrowIfStopped();

				if (string.IsNullOrWhiteSpace(jsonFile))
				{
					// These throws are caught by the outer handler at the end, which logs them and
					// returns false, so bad paths reach the caller as false rather than as
					// exceptions.
					throw new InvalidOperationException("JSON file path is empty.");
				}

				if (string.IsNullOrWhiteSpace(outputFile))
				{
					throw new InvalidOperationException("Output file path is empty.");
				}

				if (!System.IO.File.Exists(jsonFile))
				{
					throw new FileNotFoundException(
						"JSON file was not found.",
						jsonFile);
				}

				string json;

				try
				{
					// throwOnInvalidBytes makes bad byte sequences raise DecoderFallbackException
					// instead of being replaced. detectEncodingFromByteOrderMarks lets a file that
					// starts with a byte order mark be read in the encoding it names.
					using var reader = new System.IO.StreamReader(
						jsonFile,
						new UTF8Encoding(
							encoderShouldEmitUTF8Identifier: false,
							throwOnInvalidBytes: true),
						detectEncodingFromByteOrderMarks: true);

					json = reader.ReadToEnd();
				}
				catch (DecoderFallbackException)
				{
					LogInvalidJson(
						jsonFile,
						"The file contains invalid UTF-8 encoding.");

					return false;
				}
				catch (System.IO.IOException ex)
				{
					LogInvalidJson(
						jsonFile,
						"Unable to read the file: " + ex.Message);

					return false;
				}

				ThrowIfStopped();

				if (string.IsNullOrWhiteSpace(json))
				{
					LogInvalidJson(
						jsonFile,
						"The JSON file is empty.");

					return false;
				}

				json = json.Trim();

				var documentOptions = new JsonDocumentOptions
				{
					CommentHandling = JsonCommentHandling.Skip,
					AllowTrailingCommas = true
				};

				JsonDocument? document = null;

				// Strict parsing comes first. Only when it fails is the text run through
				// RepairMalformedJsonForYaml and parsed again with the same options; a second
				// failure is logged and returns false.
				try
				{
					document = JsonDocument.Parse(
						json,
						documentOptions);
				}
				catch (JsonException)
				{
					try
					{
						var repairedJson =
							RepairMalformedJsonForYaml(json);

						// An empty repair result is turned into an exception, so it is logged with
						// the recovery message.
						if (string.IsNullOrWhiteSpace(repairedJson))
						{
							throw new InvalidOperationException(
								"Unable to recover JSON content.");
						}

						document = JsonDocument.Parse(
							repairedJson,
							documentOptions);
					}
					catch (Exception repairException)
					{
						LogInvalidJson(
							jsonFile,
							"Unable to recover malformed JSON for YAML conversion: " +
							repairException.Message);

						return false;
					}
				}
				catch (ArgumentException argumentException)
				{
					// ArgumentException from Parse gets the same repair attempt, and the log
					// message carries both the original and the repair error.
					try
					{
						document = JsonDocument.Parse(
							RepairMalformedJsonForYaml(json),
							documentOptions);
					}
					catch (Exception repairException)
					{
						LogInvalidJson(
							jsonFile,
							"Invalid JSON data: " +
							argumentException.Message +
							". Recovery failed: " +
							repairException.Message);

						return false;
					}
				}

				if (document == null)
				{
					LogInvalidJson(
						jsonFile,
						"Unable to create JSON document.");

					return false;
				}

				using (document)
				{
					ThrowIfStopped();

					var root = document.RootElement;

					if (root.ValueKind == JsonValueKind.Undefined)
					{
						LogInvalidJson(
							jsonFile,
							"The JSON document has no root value.");

						return false;
					}

					int totalRows;

					try
					{
						// The count feeds only exportedRows, which is reported through progress at
						// the end; the YAML content does not depend on it.
						totalRows = CountJsonRecords(root);
					}
					catch (Exception ex)
					{
						LogInvalidJson(
							jsonFile,
							"Unable to process JSON records: " +
							ex.Message);

						return false;
					}

					if (totalRows < 0)
					{
						totalRows = 0;
					}

					// Example: with 250 records, and if DemoRowLimit were 100, the demo version
					// reports 100 of 100, while the full version reports 250 of 250.
					var exportedRows =
						_isDemoVersion
							? Math.Min(
								DemoRowLimit,
								totalRows)
							: totalRows;

					object? yamlData;

					try
					{
						if (_isDemoVersion)
						{
							// A root array keeps only its first DemoRowLimit items. These items
							// are converted one at a time, so they are not counted in
							// _yamlCurrentRow. That counter caps only object items of arrays
							// nested inside them, and it runs across the whole file.
							if (root.ValueKind == JsonValueKind.Array)
							{
								var limitedItems =
									new List<object?>();

								var currentItemIndex = 0;

								foreach (
									var item in
									root.EnumerateArray())
								{
									ThrowIfStopped();

									if (currentItemIndex
										>= DemoRowLimit)
									{
										break;
									}

									limitedItems.Add(
										ConvertJsonElementToObject(
											item));

									currentItemIndex++;
								}

								yamlData = limitedItems;
							}
							else if (
								root.ValueKind ==
								JsonValueKind.Object)
							{
								// For an object root, each top-level array property is cut to
								// DemoRowLimit items on its own, so three such arrays can together
								// keep three times the limit. Every other property is converted
								// whole, with ConvertJsonElementToObject applying the shared cap
								// to arrays inside it.
								var limitedObject =
									new Dictionary<
										string,
										object?>();

								foreach (
									var property in
									root.EnumerateObject())
								{
									ThrowIfStopped();

									if (
										property.Value.ValueKind ==
										JsonValueKind.Array)
									{
										var limitedItems =
											new List<object?>();

										var currentItemIndex = 0;

										foreach (
											var item in
											property.Value
												.EnumerateArray())
										{
											ThrowIfStopped();

											if (currentItemIndex
												>= DemoRowLimit)
											{
												break;
											}

											limitedItems.Add(
												ConvertJsonElementToObject(
													item));

											currentItemIndex++;
										}

										limitedObject[
											property.Name] =
										limitedItems;
									}
									else
									{
										limitedObject[
											property.Name] =
										ConvertJsonElementToObject(
											property.Value);
									}
								}

								yamlData = limitedObject;
							}
							else
							{
								yamlData =
									ConvertJsonElementToObject(
										root);
							}
						}
						else
						{
							yamlData =
								ConvertJsonElementToObject(
									root);
						}
					}
					catch (OperationCanceledException)
					{
						throw;
					}
					catch (Exception ex)
					{
						LogInvalidJson(
							jsonFile,
							"Unable to convert JSON data: " +
							ex.Message);

						return false;
					}

					ThrowIfStopped();

					string yaml;

					try
					{
						// WithQuotingNecessaryStrings quotes strings that YAML would otherwise
						// read as another type, such as "true", "null" or "123", so they stay
						// strings when read back.
						var serializer =
							new SerializerBuilder()
								.WithQuotingNecessaryStrings()
								.Build();

						yaml =
							serializer.Serialize(
								yamlData);
					}
					catch (Exception ex)
					{
						LogInvalidJson(
							jsonFile,
							"Unable to create YAML: " +
							ex.Message);

						return false;
					}

					ThrowIfStopped();

					try
					{
						// For a bare file name GetDirectoryName gives an empty value, so nothing
						// is created and the file goes to the current directory.
						var directory =
							System.IO.Path.GetDirectoryName(
								outputFile);

						if (
							!string.IsNullOrWhiteSpace(
								directory) &&
							!System.IO.Directory.Exists(
								directory))
						{
							System.IO.Directory.CreateDirectory(
								directory);
						}

						// append: false overwrites any existing file, and the encoder writes no
						// byte order mark.
						using var writer =
							new System.IO.StreamWriter(
								outputFile,
								append: false,
								encoding:
									new UTF8Encoding(
										encoderShouldEmitUTF8Identifier:
											false));

						// Trailing whitespace from the serializer is removed and one line break
						// added, so the file ends with exactly one newline.
						writer.Write(
							yaml.TrimEnd());

						writer.WriteLine();
						writer.Flush();
					}
					catch (
						UnauthorizedAccessException ex)
					{
						LogInvalidJson(
							jsonFile,
							"Access denied while writing YAML: " +
							ex.Message);

						return false;
					}
					catch (DirectoryNotFoundException ex)
					{
						LogInvalidJson(
							jsonFile,
							"Output directory was not found: " +
							ex.Message);

						return false;
					}
					catch (
						PathTooLongException ex)
					{
						LogInvalidJson(
							jsonFile,
							"Output path is too long: " +
							ex.Message);

						return false;
					}
					catch (System.IO.IOException ex)
					{
						// DirectoryNotFoundException and PathTooLongException derive from
						// IOException, so their handlers must stay ahead of this one to keep their
						// own messages.
						LogInvalidJson(
							jsonFile,
							"Unable to write YAML file: " +
							ex.Message);

						return false;
					}

					ThrowIfStopped();

					progress?.Invoke(
						exportedRows,
						exportedRows);

					return true;
				}
			}
			catch (OperationCanceledException)
			{
				throw;
			}
			catch (Exception ex)
			{
				LogInvalidJson(
					jsonFile,
					ex.Message);

				return false;
			}
		}


		/// <summary>
		/// Runs a fixed chain of text passes over JSON that failed to parse. Leading byte order
		/// marks, zero-width spaces and NUL characters are stripped first. Next the first object or
		/// array is cut out so surrounding text is ignored, and NaN and Infinity become null. Then
		/// single-quoted strings become double-quoted and QuoteUnquotedPropertyNames runs. Last
		/// come missing commas and bracket balancing. The single-quote pass precedes
		/// InsertMissingCommas and BalanceJsonBrackets because those track only double-quoted
		/// strings. Blank input returns an empty string.
		/// </summary>
		private string RepairMalformedJsonForYaml(string json)
		{
			try
			{
				if (string.IsNullOrWhiteSpace(json))
				{
					return string.Empty;
				}

				var repaired = json.TrimStart(
					'\uFEFF',
					'\u200B',
					'\0');

				repaired = ExtractFirstJsonValue(repaired);
				repaired = ReplaceSpecialJsonNumbers(repaired);
				repaired = ReplaceSingleQuotedStrings(repaired);
				repaired = QuoteUnquotedPropertyNames(repaired);
				repaired = InsertMissingCommas(repaired);
				repaired = BalanceJsonBrackets(repaired);

				return repaired.Trim();
			}
			catch (Exception ex)
			{
				throw new InvalidOperationException(
					"Failed to repair malformed JSON.",
					ex);
			}
		}


		/// <summary>
		/// Returns the first complete object or array in the text, dropping anything before the
		/// first { or [ and anything after its matching closer. Brackets inside double-quoted
		/// strings are ignored, with backslash escapes honoured. With no { or [, the trimmed text
		/// is returned unchanged. If the value never closes, everything from its start is returned
		/// for BalanceJsonBrackets to finish. Example: 'result: {"a":[1,2]} done' gives
		/// {"a":[1,2]}.
		/// </summary>
		private string ExtractFirstJsonValue(string json)
		{
			try
			{
				json = json.Trim();

				if (json.Length == 0)
				{
					return json;
				}

				var startIndex = -1;

				for (var index = 0; index < json.Length; index++)
				{
					var current = json[index];

					if (current == '{' || current == '[')
					{
						startIndex = index;
						break;
					}
				}

				if (startIndex < 0)
				{
					return json;
				}

				var startCharacter = json[startIndex];
				// Object and array depths are counted separately. The value ends only when both
				// return to zero on a closer of the same kind as the opener, so for [1,{"a":2}] x
				// the cut falls at the final ].
				var objectDepth = 0;
				var arrayDepth = 0;
				var inString = false;
				var escaping = false;

				for (
					var index = startIndex;
					index < json.Length;
					index++)
				{
					var current = json[index];

					if (inString)
					{
						if (escaping)
						{
							escaping = false;
							continue;
						}

						if (current == '\\')
						{
							escaping = true;
							continue;
						}

						if (current == '"')
						{
							inString = false;
						}

						continue;
					}

					if (current == '"')
					{
						inString = true;
						continue;
					}

					if (current == '{')
					{
						objectDepth++;
						continue;
					}

					if (current == '}')
					{
						objectDepth--;

						if (
							objectDepth == 0 &&
							arrayDepth == 0 &&
							startCharacter == '{')
						{
							return json.Substring(
								startIndex,
								index - startIndex + 1);
						}

						continue;
					}

					if (current == '[')
					{
						arrayDepth++;
						continue;
					}

					if (current == ']')
					{
						arrayDepth--;

						if (
							objectDepth == 0 &&
							arrayDepth == 0 &&
							startCharacter == '[')
						{
							return json.Substring(
								startIndex,
								index - startIndex + 1);
						}
					}
				}

				return json.Substring(startIndex);
			}
			catch (Exception ex)
			{
				throw new InvalidOperationException(
					"Failed to extract JSON content.",
					ex);
			}
		}


		/// <summary>
		/// Replaces NaN, Infinity and -Infinity, in any case, with null when they stand as a whole
		/// value. Such a value is preceded by a colon, comma, opening bracket or whitespace, and
		/// followed by optional whitespace and then a comma, closing brace or closing bracket.
		/// Example: {"x": NaN, "y":-Infinity} becomes {"x": null, "y":null}. The lookbehind rejects
		/// a match starting right after the minus sign, so -Infinity is replaced whole.
		/// </summary>
		private string ReplaceSpecialJsonNumbers(string json)
		{
			try
			{
				return System.Text.RegularExpressions.Regex.Replace(
					json,
					@"(?<=[:,\[\s])(?:NaN|Infinity|-Infinity)(?=\s*[,}\]])",
					"null",
					System.Text.RegularExpressions.RegexOptions.IgnoreCase);
			}
			catch (Exception ex)
			{
				throw new InvalidOperationException(
					"Failed to repair special JSON numeric values.",
					ex);
			}
		}


		/// <summary>
		/// Rewrites single-quoted strings as double-quoted ones and copies double-quoted strings
		/// unchanged, so apostrophes inside those are left alone. Inside a converted string, a bare
		/// double quote is escaped and an escaped single quote becomes a plain apostrophe. Escaped
		/// backslashes and double quotes keep their escapes. Example: {'name': 'say "hi"'} becomes
		/// {"name": "say \"hi\""}. A string still open at the end is closed with a double quote.
		/// </summary>
		private string ReplaceSingleQuotedStrings(string json)
		{
			try
			{
				var builder = new StringBuilder();
				var insideSingleQuoted = false;
				var insideDoubleQuoted = false;
				var escaping = false;

				for (var index = 0; index < json.Length; index++)
				{
					var current = json[index];

					if (insideSingleQuoted)
					{
						if (escaping)
						{
							if (current == '"')
							{
								builder.Append("\\\"");
							}
							else if (current == '\\')
							{
								builder.Append("\\\\");
							}
							else
							{
								builder.Append(current);
							}

							escaping = false;
							continue;
						}

						if (current == '\\')
						{
							escaping = true;
							continue;
						}

						if (current == '\'')
						{
							insideSingleQuoted = false;
							builder.Append('"');
							continue;
						}

						if (current == '"')
						{
							builder.Append("\\\"");
							continue;
						}

						builder.Append(current);
						continue;
					}

					if (insideDoubleQuoted)
					{
						builder.Append(current);

						if (escaping)
						{
							escaping = false;
							continue;
						}

						if (current == '\\')
						{
							escaping = true;
							continue;
						}

						if (current == '"')
						{
							insideDoubleQuoted = false;
						}

						continue;
					}

					if (current == '\'')
					{
						insideSingleQuoted = true;
						builder.Append('"');
						continue;
					}

					if (current == '"')
					{
						insideDoubleQuoted = true;
						builder.Append(current);
						continue;
					}

					builder.Append(current);
				}

				if (insideSingleQuoted)
				{
					builder.Append('"');
				}

				return builder.ToString();
			}
			catch (Exception ex)
			{
				throw new InvalidOperationException(
					"Failed to repair single-quoted JSON strings.",
					ex);
			}
		}


		/// <summary>
		/// Inserts a comma between two values separated only by whitespace. At each whitespace
		/// character outside double-quoted strings, it looks ahead to the next non-whitespace
		/// character and asks ShouldInsertMissingComma about the output so far. The comma goes
		/// before the whitespace. Example: {"a":1 "b":2} becomes {"a":1, "b":2}. Once a comma is
		/// written, later whitespace in the same run sees it as the last character, so only one is
		/// added.
		/// </summary>
		private string InsertMissingCommas(string json)
		{
			try
			{
				var builder = new StringBuilder();
				var insideString = false;
				var escaping = false;

				for (var index = 0; index < json.Length; index++)
				{
					var current = json[index];

					if (insideString)
					{
						builder.Append(current);

						if (escaping)
						{
							escaping = false;
							continue;
						}

						if (current == '\\')
						{
							escaping = true;
							continue;
						}

						if (current == '"')
						{
							insideString = false;
						}

						continue;
					}

					if (current == '"')
					{
						insideString = true;
						builder.Append(current);
						continue;
					}

					if (
						current == ',' ||
						current == ':' ||
						current == '{' ||
						current == '[')
					{
						builder.Append(current);
						continue;
					}

					if (char.IsWhiteSpace(current))
					{
						var nextIndex = index + 1;

						while (
							nextIndex < json.Length &&
							char.IsWhiteSpace(
								json[nextIndex]))
						{
							nextIndex++;
						}

						if (nextIndex < json.Length)
						{
							var nextCharacter = json[nextIndex];
							// Trailing whitespace is trimmed so the decision rests on the last
							// non-whitespace character written, including a comma added earlier in
							// the same run.
							var currentText =
								builder.ToString().TrimEnd();

							if (
								ShouldInsertMissingComma(
									currentText,
									nextCharacter))
							{
								builder.Append(',');
							}
						}

						builder.Append(current);
						continue;
					}

					builder.Append(current);
				}

				return builder.ToString();
			}
			catch (Exception ex)
			{
				throw new InvalidOperationException(
					"Failed to repair missing JSON commas.",
					ex);
			}
		}


		/// <summary>
		/// Decides whether text that ends in a finished value is followed by the start of another
		/// one. The next character must be a quote, apostrophe, letter, digit, minus or underscore.
		/// The text must end in a closing quote, brace or bracket, a digit, or a literal. The
		/// letters e, E, l and L cover the endings of true, false and null, and the EndsWith checks
		/// add Infinity and NaN. Example: [1 2] and {"a":true "b":1} get a comma, but after the
		/// colon in {"a": 1} none is added.
		/// </summary>
		private bool ShouldInsertMissingComma(
			string currentText,
			char nextCharacter)
		{
			try
			{
				if (string.IsNullOrWhiteSpace(currentText))
				{
					return false;
				}

				var startsNextValue =
					nextCharacter == '"' ||
					nextCharacter == '\'' ||
					char.IsLetter(nextCharacter) ||
					char.IsDigit(nextCharacter) ||
					nextCharacter == '-' ||
					nextCharacter == '_';

				if (!startsNextValue)
				{
					return false;
				}

				var lastCharacter =
					currentText[currentText.Length - 1];

				if (
					lastCharacter == ',' ||
					lastCharacter == ':' ||
					lastCharacter == '{' ||
					lastCharacter == '[')
				{
					return false;
				}

				if (
					lastCharacter == '"' ||
					lastCharacter == '}' ||
					lastCharacter == ']' ||
					char.IsDigit(lastCharacter) ||
					lastCharacter == 'e' ||
					lastCharacter == 'E' ||
					lastCharacter == 'l' ||
					lastCharacter == 'L')
				{
					return true;
				}

				if (
					currentText.EndsWith(
						"true",
						StringComparison.OrdinalIgnoreCase) ||
					currentText.EndsWith(
						"false",
						StringComparison.OrdinalIgnoreCase) ||
					currentText.EndsWith(
						"null",
						StringComparison.OrdinalIgnoreCase) ||
					currentText.EndsWith(
						"Infinity",
						StringComparison.OrdinalIgnoreCase) ||
					currentText.EndsWith(
						"NaN",
						StringComparison.OrdinalIgnoreCase))
				{
					return true;
				}

				return false;
			}
			catch (Exception ex)
			{
				throw new InvalidOperationException(
					"Failed to determine missing JSON comma.",
					ex);
			}
		}


		/// <summary>
		/// Closes open brackets and repairs mismatched closers using a stack of expected closing
		/// characters, ignoring brackets inside double-quoted strings. A closer that matches the
		/// top is kept. A mismatched one first writes the pending closers above its match, and is
		/// dropped if nothing on the stack matches. A closer with nothing open is also dropped. At
		/// the end an open string is closed, then the remaining closers are written innermost
		/// first. Examples: {"a":[1,2} becomes {"a":[1,2]}, [1,2} becomes [1,2], and [{"a":1
		/// becomes [{"a":1}].
		/// </summary>
		private string BalanceJsonBrackets(string json)
		{
			try
			{
				var builder = new StringBuilder();
				var stack = new Stack<char>();
				var insideString = false;
				var escaping = false;

				foreach (var current in json)
				{
					if (insideString)
					{
						builder.Append(current);

						if (escaping)
						{
							escaping = false;
							continue;
						}

						if (current == '\\')
						{
							escaping = true;
							continue;
						}

						if (current == '"')
						{
							insideString = false;
						}

						continue;
					}

					if (current == '"')
					{
						insideString = true;
						builder.Append(current);
						continue;
					}

					if (current == '{')
					{
						stack.Push('}');
						builder.Append(current);
						continue;
					}

					if (current == '[')
					{
						stack.Push(']');
						builder.Append(current);
						continue;
					}

					if (current == '}' || current == ']')
					{
						if (
							stack.Count > 0 &&
							stack.Peek() == current)
						{
							stack.Pop();
							builder.Append(current);
						}
						else if (stack.Count > 0)
						{
							while (
								stack.Count > 0 &&
								stack.Peek() != current)
							{
								builder.Append(stack.Pop());
							}

							if (
								stack.Count > 0 &&
								stack.Peek() == current)
							{
								stack.Pop();
								builder.Append(current);
							}
						}

						continue;
					}

					builder.Append(current);
				}

				if (insideString)
				{
					builder.Append('"');
				}

				while (stack.Count > 0)
				{
					builder.Append(stack.Pop());
				}

				return builder.ToString();
			}
			catch (Exception ex)
			{
				throw new InvalidOperationException(
					"Failed to balance JSON brackets.",
					ex);
			}
		}


		private void LogInvalidJson(
			string jsonFile,
			string message)
		{
			var fileName =
				System.IO.Path.GetFileName(jsonFile);
		}


		/// <summary>
		/// Keeps the part of a parser message before "LineNumber:", dropping the position suffix
		/// that System.Text.Json appends, and trims it; blank input gives a fixed generic message.
		/// Example: "Unexpected end of data. LineNumber: 3 | BytePositionInLine: 0." becomes
		/// "Unexpected end of data."
		/// </summary>
		private string GetJsonErrorMessage(string message)
		{
			if (string.IsNullOrWhiteSpace(message))
			{
				return "The JSON format is invalid.";
			}

			var lineIndex =
				message.IndexOf(
					"LineNumber:",
					StringComparison.OrdinalIgnoreCase);

			if (lineIndex >= 0)
			{
				message = message.Substring(0, lineIndex);
			}

			return message.Trim();
		}

		/// <summary>
		/// Builds a plain tree of dictionaries, lists, strings, numbers, booleans and nulls from a
		/// JSON element for the YAML serializer. Unlike ConvertObjectToRow, the dictionary compares
		/// keys exactly, so Id and id stay separate and a repeated name keeps its last value.
		/// Objects and arrays are expanded instead of kept as text. Numbers follow the same Int64,
		/// decimal, double order as ConvertJsonElementValue.
		/// </summary>
		private object? ConvertJsonElementToObject(JsonElement element)
		{
			try
			{
				ThrowIfStopped();

				switch (element.ValueKind)
				{
					case JsonValueKind.Object:
						{
							var dictionary = new Dictionary<string, object?>();

							foreach (var property in element.EnumerateObject())
							{
								ThrowIfStopped();

								dictionary[property.Name] =
									ConvertJsonElementToObject(property.Value);
							}

							return dictionary;
						}

					case JsonValueKind.Array:
						{
							var list = new List<object?>();

							foreach (var item in element.EnumerateArray())
							{
								ThrowIfStopped();

								// In the demo version, the first object item met after
								// _yamlCurrentRow reaches DemoRowLimit ends the whole array, while
								// non-object items never trigger the stop. The counter is shared
								// by every array in the file and rises only after an item's own
								// conversion. Objects in arrays nested inside an item are
								// therefore counted before the item itself.
								if (
									_isDemoVersion &&
									item.ValueKind ==
									JsonValueKind.Object &&
									_yamlCurrentRow >= DemoRowLimit)
								{
									break;
								}

								list.Add(
									ConvertJsonElementToObject(
										item));

								if (
									item.ValueKind ==
									JsonValueKind.Object)
								{
									_yamlCurrentRow++;
								}
							}

							return list;
						}

					case JsonValueKind.String:
						return element.GetString();

					case JsonValueKind.Number:
						if (element.TryGetInt64(out var longValue))
						{
							return longValue;
						}

						if (element.TryGetDecimal(out var decimalValue))
						{
							return decimalValue;
						}

						if (element.TryGetDouble(out var doubleValue))
						{
							return doubleValue;
						}

						return element.GetRawText();

					case JsonValueKind.True:
						return true;

					case JsonValueKind.False:
						return false;

					case JsonValueKind.Null:
					case JsonValueKind.Undefined:
						return null;

					// Any other kind yields null here, whereas ConvertJsonElementValue falls back
					// to raw text.
					default:
						return null;
				}
			}
			catch (OperationCanceledException)
			{
				throw;
			}
			catch (Exception ex)
			{
				throw new InvalidOperationException(
					"Failed to convert JSON element to YAML data.",
					ex);
			}
		}
	}
}
