/*
 * Records card effect execution as a tree of debug contexts and shows it in a debug GUI panel.
 * CreateDebugContext opens a root when none is open and otherwise pushes a child of the top of
 * activeContextState. ReleaseDebugContext must be called innermost first: it pops sub-contexts,
 * and releasing the root clears the stack. Finished roots stay in contextHistory up to
 * MAX_HISTORY_SIZE, and evicted ones are recycled through releasedContextsPool. Whether roots are
 * created at all depends on the cheat flag in the active GameSettings save, which DrawDebugGUI
 * also toggles.
 */
using System;
using System.Collections.Generic;
using EVROLIN;
using EVROLIN.DebugGUI;
using EVROLIN.Save;
using UnityEngine;

namespace CardEngine.Debugging
{
    public class CardEffectDebugger : MonoBehaviour, IDrawDebugGUI
    {
        /// <summary>
        /// When a 26th root is added, the oldest is dropped from the history and queued for reuse.
        /// </summary>
        private const int MAX_HISTORY_SIZE = 25; // Maximum number of contexts to keep in history
        /// <summary>
        /// Counts back from the newest root: 0 shows the last entry of contextHistory, 1 the one
        /// before it.
        /// </summary>
        private int selectedContextIndex = 0;
        private Vector2 scrollPosition = Vector2.zero;
        
        /// <summary>
        /// Roots in creation order, oldest first; they stay here after release so they can be
        /// browsed.
        /// </summary>
        private readonly List<CardEffectDebugContext> contextHistory = new();
        private readonly Queue<CardEffectDebugContext> releasedContextsPool = new();
        /// <summary>
        /// Stack of open contexts, with the root at index 0; the last element is where new
        /// sub-contexts attach.
        /// </summary>
        private readonly List<CardEffectDebugContext> activeContextState = new();

        /// <summary>
        /// Used by CreateDebugContext and ReleaseDebugContext to choose between the root and
        /// sub-context paths.
        /// </summary>
        private CardEffectDebugContext currentRootContext = null;
        public CardEffectDebugContext ActiveContext => activeContextState.Count > 0 ? activeContextState[^1] : null;
     
        /// <summary>
        /// The Log Effects toggle only appears while the debugger is active.
        /// </summary>
        public void DrawDebugGUI()
        {
            // Enable or disable the debugger
            SaveDataSingleton<GameSettings>.ActiveSave.cheats.cardEffectDebugger = GUILayout.Toggle(SaveDataSingleton<GameSettings>.ActiveSave.cheats.cardEffectDebugger, "Active");
            if(SaveDataSingleton<GameSettings>.ActiveSave.cheats.cardEffectDebugger)
            {
                SaveDataSingleton<GameSettings>.ActiveSave.cheats.logCardEffects = GUILayout.Toggle(SaveDataSingleton<GameSettings>.ActiveSave.cheats.logCardEffects, "Log Effects");
            }

            // GUI for navigating the context history
            if (contextHistory.Count > 0)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label($"Debug Context {selectedContextIndex + 1}/{contextHistory.Count}");
                // Buttons disable at the ends: with 3 roots, index 0 disables both back buttons
                // and index 2 disables forward.
                GUI.enabled = selectedContextIndex > 0;
                if (GUILayout.Button("<<", GUILayout.Width(30)) && contextHistory.Count > 1)
                {
                    selectedContextIndex = 0;
                }
                if (GUILayout.Button("<", GUILayout.Width(30)) && contextHistory.Count > 1)
                {
                    selectedContextIndex -= 1;
                }
                GUI.enabled = selectedContextIndex < contextHistory.Count - 1;
                if (GUILayout.Button(">", GUILayout.Width(30)) && contextHistory.Count > 1)
                {
                    selectedContextIndex += 1;
                }
                GUI.enabled = true;
                GUILayout.EndHorizontal();

                if (selectedContextIndex >= 0 && selectedContextIndex < contextHistory.Count)
                {
                    // With 5 roots, index 0 reads contextHistory[4], the newest, and index 4 reads
                    // contextHistory[0].
                    var selectedContext = contextHistory[contextHistory.Count - 1 - selectedContextIndex];

                    scrollPosition = GUILayout.BeginScrollView(scrollPosition, GUILayout.Height(500), GUILayout.Width(1000));
                    // The finally keeps BeginScrollView and EndScrollView paired even if drawing
                    // the context throws.
                    try
                    {
                        selectedContext.DebugDrawGui();
                    }
                    finally
                    {
                        GUILayout.EndScrollView();
                    }
                }
            }
        }

        /// <summary>
        /// Returns null when the debugger is off, since CreateRootDebugContext then opens nothing.
        /// </summary>
        public CardEffectDebugContext CreateDebugContext()
        {
            if (currentRootContext == null)
            {
                return CreateRootDebugContext();
            }
            return CreateSubDebugContext();
        }

        /// <summary>
        /// Picks the release path by identity with currentRootContext.
        /// </summary>
        public void ReleaseDebugContext(CardEffectDebugContext context)
        {
            if (context == currentRootContext)
            {
                ReleaseRootDebugContext(context);
            }else{
                ReleaseSubDebugContext(context);
            }
        }

        /// <summary>
        /// Returns null without touching any state when the cardEffectDebugger cheat is off, so
        /// callers must handle a null context.
        /// </summary>
        public CardEffectDebugContext CreateRootDebugContext()
        {
            if(SaveDataSingleton<GameSettings>.ActiveSave.cheats.cardEffectDebugger){
                // Reuse a context from the pool if available, otherwise create a new one
                CardEffectDebugContext newContext;
                if (releasedContextsPool.Count > 0)
                {
                    newContext = releasedContextsPool.Dequeue();
                    newContext.Clear();
                }
                else
                {
                    newContext = new CardEffectDebugContext();
                }

                // Added before the size check, so the list briefly holds MAX_HISTORY_SIZE + 1
                // entries until the oldest is trimmed.
                contextHistory.Add(newContext);

                // Ensure we remove older contexts if we exceed the max history size
                if (contextHistory.Count > MAX_HISTORY_SIZE)
                {
                    var oldestContext = contextHistory[0];
                    contextHistory.RemoveAt(0);
                    if (oldestContext == currentRootContext)
                    {
                        Debug.LogError("Releasing the currentRootContext. This should not happen.");
                    }
                    releasedContextsPool.Enqueue(oldestContext);
                }

                // These checks only log; the new root still becomes current and is pushed onto the
                // existing stack.
                if (currentRootContext != null)
                {
                    Debug.LogError("currentRootContext is not null. Nested root contexts are supported through GetSubContext.");
                }
                if (activeContextState.Count > 0)
                {
                    Debug.LogError("activeContext is not null. Nested root contexts are supported through GetSubContext.");
                }
                currentRootContext = newContext;
                activeContextState.Add(currentRootContext);
                return newContext;
            }
            return null;
        }

        /// <summary>
        /// Drops the open root and all open sub-contexts at once; the root stays in contextHistory
        /// and is not pooled. The parameter is not read.
        /// </summary>
        public void ReleaseRootDebugContext(CardEffectDebugContext context)
        {
            currentRootContext = null;
            activeContextState.Clear();
        }

        /// <summary>
        /// Creates a child of the innermost open context and pushes it, making it the new
        /// ActiveContext.
        /// </summary>
        public CardEffectDebugContext CreateSubDebugContext()
        {
            if(activeContextState.Count == 0)
            {
                Debug.LogError("No active context to create a sub-context from.");
                return null;
            }
            CardEffectDebugContext subContext = activeContextState[activeContextState.Count - 1].AddSubContextEntry();
            activeContextState.Add(subContext);
            return subContext;
        }

        /// <summary>
        /// Pops only when the given context is the top of the stack and is not the root; otherwise
        /// it logs and leaves the stack unchanged.
        /// </summary>
        public void ReleaseSubDebugContext(CardEffectDebugContext context)
        {
            if (activeContextState.Count == 0)
            {
                Debug.LogError("No active context to release a sub-context from.");
                return;
            }
            if (activeContextState[^1] == currentRootContext)
            {
                Debug.LogError("Active context is the root context. Cannot release sub-context.");
                return;
            }
            // Check that the context is from the current hierarchy
            if (activeContextState[^1] != context)
            {
                Debug.LogError("The context to release is not the active context.");
                return;
            }
            activeContextState.RemoveAt(activeContextState.Count - 1);
        }

        public string GetDebugGUIName()
        {
            return "Card Effect Debugger";
        }
    }
}
