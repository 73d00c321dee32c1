/*
 * Reads a WireGuard-style key = value file into a WireGuardBuilder by matching each key,
 * case-insensitively, to a public instance field, and writes config text back out through a fluent
 * ConfigBuilder. Section headers are skipped, so keys from every section fill the same builder.
 * Unknown keys, values that don't parse and unsupported field types are ignored and do not raise
 * errors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Text;

namespace QuariZo.src.Utils
{
    public static class WireGuardConfigProcessor
    {
        // Parser
        public static WireGuardBuilder ProcessConfig(string filePath)
        {
            var builder = new WireGuardBuilder();
            // A missing or unreadable file throws from here; nothing in the loop catches it.
            var lines = File.ReadAllLines(filePath);

            // Field lookup built once for all lines
            var fieldMap = typeof(WireGuardBuilder)
                .GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public)
                .ToDictionary(f => f.Name, StringComparer.OrdinalIgnoreCase);

            foreach (var line in lines)
            {
                var trimmed = line.Trim();
                // Skipping "[" lines means a header such as a peer section does not scope the keys
                // that follow it.
                if (string.IsNullOrEmpty(trimmed) || trimmed.StartsWith("[")) continue;
                if (!trimmed.Contains('=')) continue;

                // Splits at the first '=' only, so a value such as "PublicKey = abc=" keeps its
                // trailing '='.
                var parts = trimmed.Split('=', 2);
                if (parts.Length != 2) continue;

                string key = parts[0].Trim();
                string value = parts[1].Trim();

                // A key such as "allowedips" matches a field named AllowedIPS because the lookup
                // ignores case.
                if (fieldMap.TryGetValue(key, out var fieldInfo))
                {
                    try
                    {
                        Type fieldType = fieldInfo.FieldType;
                        if (fieldType == typeof(List<string>))
                        {
                            var existing = (List<string>)fieldInfo.GetValue(builder);
                            // A copy is filled and assigned back, so a repeated key adds to the
                            // values instead of replacing them.
                            var list = existing == null ? new List<string>() : new List<string>(existing);
                            // "a, b" adds "a" and "b"; an empty value adds one empty string,
                            // because empty entries are kept.
                            list.AddRange(value.Split(',', StringSplitOptions.None).Select(v => v.Trim()));
                            fieldInfo.SetValue(builder, list);
                        }
                        else if (fieldType == typeof(string))
                        {
                            // A repeated string key overwrites the earlier value, so the last
                            // occurrence wins.
                            fieldInfo.SetValue(builder, value);
                        }
                        else if (fieldType == typeof(int?) && int.TryParse(value, out int intVal))
                        {
                            // A non-numeric value fails TryParse and leaves the field unchanged.
                            fieldInfo.SetValue(builder, intVal);
                        }
                    }
                    catch
                    {
                        // Skip invalid field types
                    }
                }
            }

            return builder;
        }

        // Builder
        public class ConfigBuilder
        {
            /// <summary>
            /// Accumulates the output text; every Append call adds one line.
            /// </summary>
            private readonly StringBuilder sb = new StringBuilder();

            public ConfigBuilder Append(string value)
            {
                sb.AppendLine(value);
                return this;
            }

            public ConfigBuilder AppendComment(string comment)
            {
                // Writes '#' directly before the text, with no space in between.
                sb.AppendLine($"#{comment}");
                return this;
            }

            public ConfigBuilder Append(string key, string value)
            {
                // Null or empty values add no line at all, so optional settings can be passed
                // without checks.
                if (!string.IsNullOrEmpty(value))
                    sb.AppendLine($"{key} = {value}");
                return this;
            }

            public override string ToString() => sb.ToString();
        }
    }
}
