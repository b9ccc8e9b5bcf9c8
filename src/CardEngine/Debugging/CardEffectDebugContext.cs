/*
 * Records card-effect debug events as an ordered list of entries and draws them as an indented
 * IMGUI log. The logging methods each append a DebugEntry stamped with Time.frameCount and
 * wall-clock seconds since midnight, and write to the Unity console when the active save's
 * logCardEffects cheat is on. Nested contexts created by AddSubContextEntry are stored as
 * SubContext entries, and drawing recurses into them. DebugDrawGui tracks indentation from
 * begin/end pairs and keeps a stack of open layout groups so that every group it opens is closed
 * in reverse order. Parallel groups are handed to DrawAlignedParallelContexts, which pads each
 * branch with spacer rows, frame by frame, so the branches line up side by side in a horizontal
 * scroll view sized from the previous repaint.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using CardEngine.CardEffect;
using CardEngine.CardEffect.Triggers;
using EVROLIN;
using EVROLIN.Save;
using UnityEngine;

namespace CardEngine.Debugging
{
    public class CardEffectDebugContext
    {
        /// <summary>
        /// Entries in insertion order. An entry's position in the list being drawn also serves as
        /// its key in expandedDetails and as the id of a parallel group.
        /// </summary>
        readonly List<DebugEntry> debugEntries = new List<DebugEntry>();
        /// <summary>
        /// Holds the positions of entries whose details toggle is open, counted within whichever
        /// list DebugDrawGui is drawing. For a parallel branch that is the padded list, so spacer
        /// rows shift the positions.
        /// </summary>
        readonly HashSet<int> expandedDetails = new HashSet<int>();
        /// <summary>
        /// Scroll offset for each parallel group in this context, keyed by the index of its
        /// ParallelBegin entry. Entries are created with Vector2.zero the first time a group is
        /// drawn.
        /// </summary>
        readonly Dictionary<int, Vector2> parallelScrollPositions = new Dictionary<int, Vector2>();
        /// <summary>
        /// Content height measured on the last repaint, keyed by the ParallelBegin index. The
        /// dictionary is static, so contexts whose groups sit at the same index share one value.
        /// </summary>
        static readonly Dictionary<int, float> s_ParallelContentHeights = new Dictionary<int, float>();
        /// <summary>
        /// Measured right edge of the columns from the last repaint, keyed and shared in the same
        /// way as the heights.
        /// </summary>
        static readonly Dictionary<int, float> s_ParallelContentWidths = new Dictionary<int, float>();
        
        /// <summary>
        /// Only the name is kept, not the character itself. SetCardUser and SetDebugInfo fill it,
        /// and it is used in the title when no custom title is set.
        /// </summary>
        string cardUserName;
        ScriptableObject cardDescriptor;
        /// <summary>
        /// Overrides the generated title in both the top-level box and a parallel column header.
        /// </summary>
        string customTitle;
        
        /// <summary>
        /// Created lazily because GUI.skin can only be read during OnGUI, so a static initializer
        /// cannot build it.
        /// </summary>
        static GUIStyle s_CenteredHeaderLabel;

        /// <summary>
        /// Called right before each use of the style, so that it exists whichever draw path runs
        /// first.
        /// </summary>
        static void EnsureStyles()
        {
            if (s_CenteredHeaderLabel == null)
            {
                s_CenteredHeaderLabel = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleCenter,
                    richText = true,
                    wordWrap = false
                };
            }
        }

        /// <summary>
        /// Formats a value in one line for the details text. Nested collections are formatted
        /// recursively through this same method.
        /// </summary>
        static string FormatValue(object value)
        {
            if (value == null) return "null";
            // Quotes are added so that an empty or whitespace string can be told apart in the
            // details view.
            if (value is string s) return $"\"{s}\"";
            
            // Shows a Unity object as its name followed by its type name in brackets, rather than
            // through ToString.
            if (value is UnityEngine.Object unityObj) 
                return $"{unityObj.name} ({unityObj.GetType().Name})";
                
            // Dictionaries are tested before IEnumerable because an IDictionary is also
            // enumerable; this branch prints key: value pairs instead of entries.
            if (value is IDictionary dict)
            {
                var sb = new StringBuilder("{");
                int count = 0;
                foreach (object k in dict.Keys)
                {
                    // The count is incremented in the test itself, so no separator goes before the
                    // first pair and the limit check below sees the number of pairs written so
                    // far.
                    if (count++ > 0) sb.Append(", ");
                    sb.Append(FormatValue(k));
                    sb.Append(": ");
                    sb.Append(FormatValue(dict[k]));
                    // Stops after ten pairs. With twelve pairs, ten are written and then ", ...";
                    // with exactly ten, the ellipsis is still written because the check runs
                    // before the next key is read.
                    if (count >= 10) 
                    {
                        sb.Append(", ...");
                        break;
                    }
                }
                sb.Append("}");
                return sb.ToString();
            }
            
            // Same ten-element limit as the dictionary branch, with brackets around the list.
            if (value is IEnumerable enumerable && !(value is string))
            {
                var sb = new StringBuilder("[");
                int count = 0;
                foreach (object o in enumerable)
                {
                    if (count++ > 0) sb.Append(", ");
                    sb.Append(FormatValue(o));
                    if (count >= 10) 
                    {
                        sb.Append(", ...");
                        break;
                    }
                }
                sb.Append("]");
                return sb.ToString();
            }
            
            return value.ToString();
        }

        /// <summary>
        /// Snapshots an object's instance fields, then its readable public properties, one per
        /// line, each line starting with a space. The text is built when the entry is logged, so
        /// later changes to the object do not show up.
        /// </summary>
        static string BuildObjectFieldsString(object obj)
        {
            if (obj == null) return "null";
            
            Type type = obj.GetType();
            var sb = new StringBuilder();
            
            // Private fields declared on base classes are not returned by GetFields with these
            // flags, so only fields visible on the runtime type appear.
            BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

            // Fields
            FieldInfo[] fields = type.GetFields(flags);
            bool first = true;
            
            foreach (var field in fields)
            {
                if (field.IsStatic) continue; 
                
                // Skip backing fields for auto-properties
                if (field.Name.StartsWith("<") && field.Name.Contains(">")) continue;
                
                // A getter or field read that throws becomes the text <unreadable>. FormatValue
                // then prints it with quotes, like any other string.
                object val;
                try { val = field.GetValue(obj); }
                catch { val = "<unreadable>"; }
                
                if (!first) sb.Append("\n");
                first = false;
                sb.Append($" {field.Name}: {FormatValue(val)}");
            }
            
            // Properties (public only)
            var properties = type.GetProperties(BindingFlags.Public | BindingFlags.Instance);
            
            foreach (var prop in properties)
            {
                // Indexed properties are skipped because GetValue with no index arguments would
                // throw for them.
                if (prop.GetIndexParameters().Length > 0) continue; // skip indexers
                if (!prop.CanRead) continue;
                
                object val;
                try { val = prop.GetValue(obj, null); }
                catch { val = "<unreadable>"; }
                
                if (!first) sb.Append("\n");
                first = false;
                sb.Append($" {prop.Name}: {FormatValue(val)}");
            }
            
            // Adds one trailing space only when at least one line was written. An object with no
            // members gives an empty string, so the entry has no details toggle.
            if (!first) sb.Append(" ");
            return sb.ToString();
        }

        /// <summary>
        /// Creates a fresh child context with no title, user or descriptor, and records it in this
        /// log. The caller logs into the returned child; drawing finds it through the SubContext
        /// entry.
        /// </summary>
        public CardEffectDebugContext AddSubContextEntry()
        {
            var entry = new DebugEntry
            {
                message = null,
                cardEffect = null,
                subContext = new CardEffectDebugContext(),
                frameCount = Time.frameCount,
                time = (float)DateTime.Now.TimeOfDay.TotalSeconds,
                type = DebugEntryType.SubContext
            };

            debugEntries.Add(entry);
            return entry.subContext;
        }
        
        /// <summary>
        /// Sets the user name and descriptor together. Passing a null descriptor makes the title
        /// show Unknown.
        /// </summary>
        public void SetDebugInfo(string userName, ScriptableObject descriptor = null) 
        {
            cardUserName = userName;
            cardDescriptor = descriptor;
        }

        /// <summary>
        /// The entry is stored as ConditionFailed and drawn as its plain message prefixed by the
        /// effect type. A null cardEffect only fails when console logging is on, because that is
        /// the one place GetType is called on it.
        /// </summary>
        public void LogEffectConditionFailed(CardEffectBase cardEffect, string message)
        {
            var entry = new DebugEntry
            {
                message = message,
                cardEffect = cardEffect,
                frameCount = Time.frameCount,
                time = (float)DateTime.Now.TimeOfDay.TotalSeconds,
                type = DebugEntryType.ConditionFailed
            };
            debugEntries.Add(entry);
            
            if (GameSettings.ActiveSave.cheats.logCardEffects)
                Debug.Log($"[CardEffectDebug] Condition Failed: {message} [{cardEffect.GetType().Name}]");
        }

        /// <summary>
        /// Logs a trigger as a Message entry whose expandable details list the trigger's members.
        /// </summary>
        public void LogTriggerData(CardEffectTriggerBase triggerData)
        {
            // Keeps the text after the last dot of the full type name, so A.B.C becomes C. Nested
            // types keep their Outer+Inner form because they are joined with a plus sign, not a
            // dot.
            string typeName = triggerData.GetType().ToString().Split('.').Last();
            var entry = new DebugEntry
            {
                message = $"Trigger: {typeName}",
                details = BuildObjectFieldsString(triggerData),
                cardEffect = null,
                frameCount = Time.frameCount,
                time = (float)DateTime.Now.TimeOfDay.TotalSeconds,
                type = DebugEntryType.Message
            };
            debugEntries.Add(entry);
            
            if (GameSettings.ActiveSave.cheats.logCardEffects)
                Debug.Log($"[CardEffectDebug] Trigger: {typeName}\n{entry.details}");
        }
        
        /// <summary>
        /// Generic entry. Non-empty details make the row expandable in the GUI.
        /// </summary>
        public void LogMessage(string message, CardEffectBase cardEffect = null, string details = null)
        {
            var entry = new DebugEntry
            {
                message = message,
                details = details,
                cardEffect = cardEffect,
                frameCount = Time.frameCount,
                time = (float)DateTime.Now.TimeOfDay.TotalSeconds,
                type = DebugEntryType.Message
            };
            debugEntries.Add(entry);

            if (GameSettings.ActiveSave.cheats.logCardEffects)
                Debug.Log($"[CardEffectDebug] Message: {message}");
        }

        /// <summary>
        /// Drawing indents every following entry by one level until the matching EffectEnd. This
        /// entry has no message unless AmendLastEffectBeginMessage adds one later.
        /// </summary>
        public void LogEffectBegin(CardEffectBase cardEffect)
        {
            var entry = new DebugEntry
            {
                cardEffect = cardEffect,
                frameCount = Time.frameCount,
                time = (float)DateTime.Now.TimeOfDay.TotalSeconds,
                type = DebugEntryType.EffectBegin
            };
            debugEntries.Add(entry);

            if (GameSettings.ActiveSave.cheats.logCardEffects)
                Debug.Log($"[CardEffectDebug] Begin Effect: [{cardEffect.GetType().Name}]");
        }
        
        /// <summary>
        /// Searches backwards and changes only the most recent EffectBegin, which works because
        /// DebugEntry is a reference type and the list holds the same object. The message then
        /// shows in brackets after "Begin Effect".
        /// </summary>
        public void AmendLastEffectBeginMessage(string message)
        {
            for (int i = debugEntries.Count - 1; i >= 0; i--)
            {
                if (debugEntries[i].type == DebugEntryType.EffectBegin)
                {
                    debugEntries[i].message = message;
                    return;
                }
            }
            // Reached only when no EffectBegin exists, because the success path returns first, so
            // the console line is written only in that case.
            if (GameSettings.ActiveSave.cheats.logCardEffects)
                Debug.Log($"[CardEffectDebug] Amend EffectBegin with message: {message}");
        }

        /// <summary>
        /// Drawing lowers the indent before this row, so it lines up with its Begin row.
        /// </summary>
        public void LogEffectEnd(CardEffectBase cardEffect)
        {
            var entry = new DebugEntry
            {
                cardEffect = cardEffect,
                frameCount = Time.frameCount,
                time = (float)DateTime.Now.TimeOfDay.TotalSeconds,
                type = DebugEntryType.EffectEnd
            };
            debugEntries.Add(entry);
            
            if (GameSettings.ActiveSave.cheats.logCardEffects)
                Debug.Log($"[CardEffectDebug] End Effect: [{cardEffect.GetType().Name}]");
        }
        
        /// <summary>
        /// Drawing opens a titled box here that stays open until the matching
        /// LogDamagePropagationEnd.
        /// </summary>
        public void LogDamagePropagationBegin()
        {
            var entry = new DebugEntry
            {
                cardEffect = null,
                frameCount = Time.frameCount,
                time = (float)DateTime.Now.TimeOfDay.TotalSeconds,
                type = DebugEntryType.PropagationBegin
            };
            debugEntries.Add(entry);
            
            if (GameSettings.ActiveSave.cheats.logCardEffects)
                Debug.Log("[CardEffectDebug] Begin Damage Propagation");
        }

        public void LogDamagePropagationEnd()
        {
            var entry = new DebugEntry
            {
                cardEffect = null,
                frameCount = Time.frameCount,
                time = (float)DateTime.Now.TimeOfDay.TotalSeconds,
                type = DebugEntryType.PropagationEnd
            };
            debugEntries.Add(entry);
            
            if (GameSettings.ActiveSave.cheats.logCardEffects)
                Debug.Log("[CardEffectDebug] End Damage Propagation");
        }

        /// <summary>
        /// A negative count, including the default -1, leaves the target count out of the title; a
        /// count of 3 gives "(3 targets)". Drawing expects SubContext entries between this entry
        /// and LogParallelExecutionEnd.
        /// </summary>
        public void LogParallelExecutionBegin(int count = -1)
        {
            var entry = new DebugEntry
            {
                cardEffect = null,
                frameCount = Time.frameCount,
                time = (float)DateTime.Now.TimeOfDay.TotalSeconds,
                type = DebugEntryType.ParallelBegin,
                message = count >= 0 ? $"-- Parallel Execution ({count} targets) --" : "-- Parallel Execution --"
            };
            debugEntries.Add(entry);

            if (GameSettings.ActiveSave.cheats.logCardEffects)
                Debug.Log($"[CardEffectDebug] {entry.message}");
        }

        public void LogParallelExecutionEnd()
        {
            var entry = new DebugEntry
            {
                cardEffect = null,
                frameCount = Time.frameCount,
                time = (float)DateTime.Now.TimeOfDay.TotalSeconds,
                type = DebugEntryType.ParallelEnd
            };
            debugEntries.Add(entry);
            
            if (GameSettings.ActiveSave.cheats.logCardEffects)
                Debug.Log("[CardEffectDebug] End Parallel Execution");
        }

        /// <summary>
        /// Draws entries with IMGUI layout calls. Called with overrideEntries for one padded column
        /// of a parallel group, in which case the outer box and title are left out.
        /// </summary>
        internal void DebugDrawGui(List<DebugEntry> overrideEntries = null)
        {
            // Track layout stack to disambiguate EndVertical calls
            var layoutStack = new Stack<bool>();
            
            // Draws a self-contained header box. It is not pushed on layoutStack because it closes
            // itself.
            void TitleBox(string title)
            {
                GUILayout.BeginVertical("box");
                EnsureStyles();
                GUILayout.Label(title, s_CenteredHeaderLabel, GUILayout.ExpandWidth(true));
                GUILayout.EndVertical();
            }

            // The value true on layoutStack marks a vertical box, so that EndDrawingBox and the
            // finally block can tell it apart from a horizontal row.
            void BeginDrawingBox()
            {
                GUILayout.BeginVertical("box");
                layoutStack.Push(true);
            }

            void EndDrawingBox()
            {
                // Closes only when the innermost open group is a box. A stray end entry is ignored
                // instead of closing a row, which would unbalance IMGUI's layout groups.
                if (layoutStack.Count > 0 && layoutStack.Peek())
                {
                    GUILayout.EndVertical();
                    layoutStack.Pop();
                }
            }

            // The value false on layoutStack marks a horizontal row, opened only by the
            // empty-parallel fallback.
            void BeginLogEntriesHorizontal()
            {
                GUILayout.BeginHorizontal();
                layoutStack.Push(false);
            }

            void EndLogEntriesHorizontal()
            {
                if (layoutStack.Count > 0 && !layoutStack.Peek())
                {
                    GUILayout.EndHorizontal();
                    layoutStack.Pop();
                }
            }
            
            // With no override this draws this context's own log; otherwise it draws the padded
            // list for one parallel column.
            List<DebugEntry> entries = overrideEntries ?? debugEntries;
            var indentSize = 15;
            var timeWidth = 60;
            int i = 0, indent = 0;
            
            // Only draw title and main box styling for the top-level context
            if (overrideEntries == null)
            {
                BeginDrawingBox();
                if (!string.IsNullOrEmpty(customTitle))
                {
                    TitleBox(customTitle);
                }
                else
                {
                    // The generated title reads "-- descriptor name: user --" and uses
                    // placeholders for a missing user or descriptor.
                    string nameToShow = string.IsNullOrEmpty(cardUserName) ? "No Card User" : cardUserName;
                    string descName = cardDescriptor != null ? cardDescriptor.name : "Unknown";
                    TitleBox($"-- {descName}: {nameToShow} --");
                }
            }
            
            try 
            {
                for (; i < entries.Count; i++)
                {
                    DebugEntry entry = entries[i];

                    if (entry.type == DebugEntryType.SubContext)
                    {
                        // Draws the child with no override, so the child opens its own outer box
                        // and title inside the current layout.
                        entry.subContext.DebugDrawGui();
                    }
                    else if (entry.type == DebugEntryType.PropagationBegin)
                    {
                        BeginDrawingBox();
                        TitleBox($"-- Damage Propagation --");
                    }
                    else if (entry.type == DebugEntryType.PropagationEnd)
                    {
                        // Does nothing unless a box is the innermost open group. A box left open
                        // is closed by the finally block.
                        EndDrawingBox();
                    }
                    else if (entry.type == DebugEntryType.ParallelBegin)
                    {
                        // Gather subcontexts up to the matching end
                        List<CardEffectDebugContext> subContexts = new List<CardEffectDebugContext>();
                        // Scans forward to the first ParallelEnd, collecting only SubContext
                        // entries. If none is found, j stops at entries.Count.
                        int j = i + 1;
                        for (; j < entries.Count; j++)
                        {
                            DebugEntry e = entries[j];
                            if (e.type == DebugEntryType.ParallelEnd) break;
                            if (e.type == DebugEntryType.SubContext)
                            {
                                subContexts.Add(e.subContext);
                            }
                        }
                        
                        if (subContexts.Count > 0)
                        {
                            // The group id is the index of this ParallelBegin entry, which keys
                            // the scroll position and the stored size.
                            DrawAlignedParallelContexts(subContexts, i);
                            // Entries between ParallelBegin and ParallelEnd that are not
                            // sub-contexts are skipped, not drawn. For example, begin at 4,
                            // sub-contexts at 5 and 6, end at 7: i becomes 7 and the loop goes on
                            // at 8.
                            i = j; // Skip past ParallelEnd
                        }
                        else
                        {
                            // Fallback for empty parallel execution
                            BeginDrawingBox();
                            
                            if (!string.IsNullOrEmpty(entry.message))
                            {
                                TitleBox(entry.message);
                            }
                            else
                            {
                                TitleBox("-- Parallel Execution --");
                            }
                            // Leaves both the box and a row open, so the entries up to ParallelEnd
                            // are laid out horizontally inside the box. ParallelEnd then closes
                            // the row and the box in that order.
                            BeginLogEntriesHorizontal(); // Placeholder for empty children
                        }
                    }
                    else if (entry.type == DebugEntryType.ParallelEnd)
                    {
                        // The row is closed before the box because the stack holds the row on top.
                        // Each call does nothing when its group type is not on top.
                        EndLogEntriesHorizontal();
                        EndDrawingBox();
                    }
                    else if (entry.type == DebugEntryType.Spacer)
                    {
                        // A padding row from DrawAlignedParallelContexts that keeps branches
                        // aligned. The dots sit in the time column and the rest of the row stays
                        // empty.
                        GUILayout.BeginHorizontal();
                        EnsureStyles();
                        GUILayout.Label("···", s_CenteredHeaderLabel, GUILayout.Width(timeWidth));
                        GUILayout.Space(indentSize * indent);
                        GUILayout.Label(""); // Align bullet point placeholder
                        GUILayout.FlexibleSpace();
                        GUILayout.EndHorizontal();
                    }
                    else
                    {
                        // Check for End immediately following Begin (toggle off)
                        bool togglingOff = false;
                        // An effect that begins and ends with nothing logged in between, in the
                        // same frame, is shown as one row. Both entries must refer to the same
                        // effect object.
                        if (entry.type == DebugEntryType.EffectBegin && i < entries.Count - 1)
                        {
                            DebugEntry nextEntry = entries[i + 1];
                            if (nextEntry.type == DebugEntryType.EffectEnd && 
                                entry.cardEffect == nextEntry.cardEffect &&
                                entry.frameCount == nextEntry.frameCount) 
                            {
                                togglingOff = true;
                            }
                        }

                        // Handle Decrease before drawing
                        if (entry.type == DebugEntryType.EffectEnd)
                        {
                            // Lowered before drawing so the End row sits at its Begin row's level.
                            // For Begin A, then a message, then End A, the indents are 0, 1, 0.
                            indent--;
                        }

                        string typeString;
                        if (entry.type == DebugEntryType.EffectBegin)
                        {
                            typeString = togglingOff ? "Begin/End Effect" : "Begin Effect";
                            if (entry.message != null)
                                typeString += $" [{entry.message}]";
                        }
                        else if (entry.type == DebugEntryType.EffectEnd)
                        {
                            typeString = "End Effect";
                        }
                        else
                        {
                            typeString = entry.message;
                        }

                        // The effect's type name in brackets goes first, followed by the kind of
                        // event or the message.
                        string entryText = $"{(entry.cardEffect != null ? $"[{entry.cardEffect.GetType().Name}] " : "")}{typeString}";

                        bool hasDetails = !string.IsNullOrEmpty(entry.details);

                        GUILayout.BeginHorizontal();
                        // time holds seconds since midnight, so TimeSpan.FromSeconds turns it back
                        // into clock time shown as hh:mm:ss.
                        GUILayout.Label($"{TimeSpan.FromSeconds(entry.time):hh\\:mm\\:ss}", GUILayout.Width(timeWidth));
                        GUILayout.Space(indentSize * indent);

                        if (hasDetails)
                        {
                            // The expanded state is looked up by the entry's position in the
                            // current list, not by the entry object.
                            bool isExpanded = expandedDetails.Contains(i);
                            bool newIsExpanded = GUILayout.Toggle(isExpanded, entryText, GUILayout.ExpandWidth(false));

                            if (newIsExpanded && !isExpanded)
                            {
                                expandedDetails.Add(i);
                            }
                            else if (!newIsExpanded && isExpanded)
                            {
                                expandedDetails.Remove(i);
                            }
                        }
                        else
                        {
                            GUILayout.Label(entryText);
                        }

                        GUILayout.FlexibleSpace();
                        GUILayout.EndHorizontal();

                        // The details row is emitted whether or not it is expanded, using a
                        // zero-height label when collapsed, so the group exists in both states.
                        // The row is indented past the time column, the current indent and a
                        // further 20 pixels.
                        if (hasDetails)
                        {
                            bool isExpanded = expandedDetails.Contains(i);
                            GUILayout.BeginHorizontal();
                            GUILayout.Space(timeWidth + (indentSize * indent) + 20);

                            if (isExpanded)
                            {
                                GUILayout.Label(entry.details);
                            }
                            else
                            {
                                GUILayout.Label(GUIContent.none, GUILayout.Height(0));
                            }

                            GUILayout.FlexibleSpace();
                            GUILayout.EndHorizontal();
                        }

                        // Handle Increase after drawing
                        if (entry.type == DebugEntryType.EffectBegin && !togglingOff)
                        {
                            // Not raised for a collapsed Begin/End pair, because its End is
                            // skipped and would never lower the indent again.
                            indent++;
                        }

                        if (togglingOff)
                        {
                            // The loop's own increment then moves past the End entry that was
                            // merged into this row.
                            i++; // Skip the End entry
                        }
                    }
                }
            }
            finally
            {
                // Recover from unbalanced batches if an exception occurred mid-draw
                while (layoutStack.Count > 0)
                {
                    // Pops in last-in-first-out order, closing the innermost group first. This
                    // handles both exceptions and begin entries that were never ended.
                    if (layoutStack.Pop())
                    {
                        GUILayout.EndVertical();
                    }
                    else
                    {
                        GUILayout.EndHorizontal();
                    }
                }
            }
        }
        
        /// <summary>
        /// Lines up parallel branches by frame. In each frame every branch is padded with spacers
        /// to the length of the longest branch, and each padded list is drawn in its own 300-pixel
        /// column inside a horizontal scroll view. Any exception is logged and not rethrown, so the
        /// caller's loop goes on.
        /// </summary>
        void DrawAlignedParallelContexts(List<CardEffectDebugContext> contexts, int parallelGroupId)
        {
            // Logic to align logs
            try 
            {
                // Group entries by FrameCount
                var entryGroups = contexts.SelectMany((ctx, index) => ctx.debugEntries.Select(e => new { entry = e, contextIndex = index }))
                                          .ToList()
                                          .GroupBy(x => x.entry.frameCount)
                                          .OrderBy(g => g.Key);
                
                // Reconstruct aligned entries
                List<DebugEntry>[] alignedContextEntries = new List<DebugEntry>[contexts.Count];
                // One output list per branch, in the same order as contexts.
                for (int i = 0; i < contexts.Count; i++) alignedContextEntries[i] = new List<DebugEntry>();

                // Groups come in ascending frame order, so a branch's entries are reordered by
                // frame when needed.
                foreach (var group in entryGroups)
                {
                    // Get entries for this group per context
                    var groupEntries = new List<DebugEntry>[contexts.Count];
                     for (int i = 0; i < contexts.Count; i++) groupEntries[i] = new List<DebugEntry>();

                    foreach (var item in group)
                    {
                        groupEntries[item.contextIndex].Add(item.entry);
                    }
                    
                    // Sort internally by time just in case
                    for (int i = 0; i < contexts.Count; i++)
                        groupEntries[i].Sort((a, b) => a.time.CompareTo(b.time));

                    // For example, if in frame 100 branch 0 has three entries and branch 1 has
                    // one, branch 1 gets two spacers after its entry.
                    int maxEntries = groupEntries.Max(list => list.Count);
                    
                    for (int i = 0; i < contexts.Count; i++)
                    {
                        alignedContextEntries[i].AddRange(groupEntries[i]);
                        
                        int padding = maxEntries - groupEntries[i].Count;
                        for (int p = 0; p < padding; p++)
                        {
                            // A spacer takes the latest time and the frame of its group.
                            alignedContextEntries[i].Add(new DebugEntry 
                            { 
                                type = DebugEntryType.Spacer, 
                                time = group.Max(x => x.entry.time), 
                                frameCount = group.Key 
                            });
                        }
                    }
                }
                
                // Remove trailing spacers
                for (int i = 0; i < alignedContextEntries.Length; i++)
                {
                     // Trailing spacers only pad below the last real entry, so they are removed.
                     // Spacers between real entries stay to keep later frames aligned.
                     while (alignedContextEntries[i].Count > 0 && alignedContextEntries[i][alignedContextEntries[i].Count - 1].type == DebugEntryType.Spacer)
                        alignedContextEntries[i].RemoveAt(alignedContextEntries[i].Count - 1);
                }

                // Draw Side by Side in a ScrollView
                float scrollBarHeight = GUI.skin.horizontalScrollbar.fixedHeight;
                // Falls back to 15 pixels when the skin's scrollbar has no fixed height.
                if (scrollBarHeight <= 0) scrollBarHeight = 15;
                
                // Get wrapping height from previous frame
                if (!s_ParallelContentHeights.ContainsKey(parallelGroupId))
                    s_ParallelContentHeights[parallelGroupId] = 500f;
                
                // 500 is used until the first repaint has measured the group. After that the value
                // is the measured height plus 10, so the size lags one frame behind the content.
                float wrapHeight = s_ParallelContentHeights[parallelGroupId];

                // Get content width from previous frame
                if (!s_ParallelContentWidths.ContainsKey(parallelGroupId))
                     // Fallback estimate
                    s_ParallelContentWidths[parallelGroupId] = contexts.Count * 400f; 

                float contentWidth = s_ParallelContentWidths[parallelGroupId];

                // At least 500 pixels per branch. Two branches measured at 700 give 1000, and the
                // layout area below uses this width.
                float viewWidth = Mathf.Max(contentWidth, contexts.Count * 500f); // Min width per column
                // The scrollbar's height is added so the bar does not cover the last row of
                // content.
                float viewHeight = wrapHeight + scrollBarHeight; // Add buffer for scrollbar

                // GUI.BeginScrollView is not a layout call, so the space is reserved in the
                // surrounding layout first.
                var scrollViewRect = GUILayoutUtility.GetRect(GUIContent.none, GUIStyle.none, GUILayout.Height(viewHeight), GUILayout.ExpandWidth(true));
                
                var contentRect = new Rect(0, 0, contentWidth, wrapHeight);
                
                if (!parallelScrollPositions.ContainsKey(parallelGroupId))
                    parallelScrollPositions[parallelGroupId] = Vector2.zero;
                
                // GUIStyle.none for the vertical bar hides it, leaving only horizontal scrolling.
                // The returned offset is stored for the next frame.
                parallelScrollPositions[parallelGroupId] = GUI.BeginScrollView(scrollViewRect, parallelScrollPositions[parallelGroupId], contentRect, GUI.skin.horizontalScrollbar, GUIStyle.none);
                
                // Use Area with FIXED content rect
                GUILayout.BeginArea(new Rect(0, 0, viewWidth, wrapHeight));
                
                GUILayout.BeginHorizontal();

                float maxRightX = 0;

                EnsureStyles();

                try 
                {
                    for (int i = 0; i < alignedContextEntries.Length; i++)
                    {
                        GUILayout.BeginVertical("box", GUILayout.Width(300));
                        try
                        {
                            // The header prefers the custom title, then the user name, then a
                            // fixed label.
                            GUILayout.Label(
                                !string.IsNullOrEmpty(contexts[i].customTitle) ? contexts[i].customTitle :
                                !string.IsNullOrEmpty(contexts[i].cardUserName) ? contexts[i].cardUserName : 
                                "Parallel Branch",
                                s_CenteredHeaderLabel);

                            // Called on the branch's own context, so its expanded-details state is
                            // used, keyed by positions in the padded list.
                            contexts[i].DebugDrawGui(alignedContextEntries[i]);
                        }
                        finally
                        {
                            GUILayout.EndVertical();
                        }

                        // GetLastRect only gives real values during Repaint, so the column edges
                        // are measured only then.
                        if (Event.current.type == EventType.Repaint)
                        {
                            Rect childRect = GUILayoutUtility.GetLastRect();
                            // The box margin is added so the stored width includes the space after
                            // the last column.
                            float childRight = childRect.xMax + GUI.skin.box.margin.right;
                            if (childRight > maxRightX) maxRightX = childRight;
                        }
                    }
                }
                finally
                {
                    GUILayout.EndHorizontal();
                    
                    if (Event.current.type == EventType.Repaint)
                    {
                         Rect rect = GUILayoutUtility.GetLastRect();
                         // Values of 10 pixels or less are ignored so that an empty measurement
                         // does not shrink the view.
                         if (rect.height > 10) 
                         {
                             s_ParallelContentHeights[parallelGroupId] = (rect.height + 10);
                         }
                         if (maxRightX > 10)
                         {
                             s_ParallelContentWidths[parallelGroupId] = maxRightX;
                         }
                    }

                    // Closed in reverse of the order opened: the row inside the area, the area
                    // inside the scroll view.
                    GUILayout.EndArea();
                    GUI.EndScrollView();
                }
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
            }
        }

        /// <summary>
        /// Removes the entries and resets the user name and descriptor. The custom title, expanded
        /// details and scroll positions are left as they are.
        /// </summary>
        public void Clear()
        {
            debugEntries.Clear();
            SetCardUser(null);
            SetCardDescriptor(null);
        }

        public void SetCustomTitle(string title)
        {
            customTitle = title;
        }

        public void SetCardUser(ICharacter cardUser) => cardUserName = cardUser != null ? cardUser.name : null;

        public void SetCardDescriptor(ScriptableObject cardDescriptor) => this.cardDescriptor = cardDescriptor;

        /// <summary>
        /// A mutable class, so that AmendLastEffectBeginMessage can change an entry already in the
        /// list.
        /// </summary>
        internal class DebugEntry
        {
            public string message;
            public string details;
            public CardEffectBase cardEffect;
            public CardEffectDebugContext subContext;
            /// <summary>
            /// Seconds since midnight from the wall clock, used for the displayed time and for
            /// ordering within a frame.
            /// </summary>
            public float time;
            /// <summary>
            /// Used to merge Begin/End pairs and to group parallel branches by frame.
            /// </summary>
            public int frameCount;
            public DebugEntryType type;
        }

        /// <summary>
        /// Spacer entries are only created while padding parallel columns; ConditionFailed and
        /// Message entries are both drawn from their message text.
        /// </summary>
        internal enum DebugEntryType
        {
            EffectBegin,
            EffectEnd,
            PropagationBegin,
            PropagationEnd,
            ParallelBegin,
            ParallelEnd,
            ConditionFailed,
            Message,
            SubContext,
            Spacer
        }
    }
}
