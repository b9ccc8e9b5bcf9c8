/*
 * Holds the per-use state of a Modifier applied to one attribute: lifespan and delay counters,
 * preview flags, a save flag and a ModifierReference handle that points back to this instance. The
 * constructor binds the modifier to its runtime attribute and copies its counters. Recycle resets
 * that state for reuse, and RestoreFromSaveData rebinds a loaded instance to its attribute. During
 * value computation, ShouldIgnoreModifier decides whether the modifier is skipped.
 * ShouldStoreInSaveData decides whether it is written out.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using UnityEngine;
using Debug = UnityEngine.Debug;
using EVROLIN.DebugGUI;

namespace GameplayAttributes
{
    public class RuntimeModifier
    {
        /// <summary>
        /// Set by the constructor and forced to true by RestoreFromSaveData. ShouldStoreInSaveData
        /// still refuses preview modifiers and turn or battle lifespans even when this is true.
        /// </summary>
        private bool storeInSaveData;

        [SerializeField] private string debugSource;
        public Battle.TurnPhase referenceBattlePhase = Battle.TurnPhase.Invalid;

        public Modifier modifier;

        public bool previewModifier;

        public bool used;

        public bool deletedForPreview; // Only needed for PreviewConfig / AttributePreview

        /// <summary>
        /// Copied from the modifier at construction and counted down by the owning attribute's
        /// lifespan update. While delay is above zero, ShouldIgnoreModifier skips the modifier.
        /// </summary>
        public int lifeSpan;
        public int delay;

        [SerializeField] private ModifierReference modifierRef;

        /// <summary>
        /// Stack frames from these files are skipped, so the recorded debug source names the code
        /// that created or recycled the modifier.
        /// </summary>
        private static List<string> filesToIgnore = new List<string>
        {
            nameof(RuntimeModifier) + ".cs",
            nameof(AttributesComponent) + ".cs",
        };

        /// <summary>
        /// A debug source is taken from the stack trace only when none is passed and this is not a
        /// preview modifier. Otherwise the passed value is kept, even if it is null.
        /// </summary>
        public RuntimeModifier(Modifier modifier, IRuntimeAttribute runtimeAttribute, Battle.TurnPhase referenceBattlePhase, bool previewModifier, bool storeInSaveData, string debugSource)
        {
            this.modifier = modifier;
            this.modifier.SetRuntimeAttribute(runtimeAttribute);
            this.referenceBattlePhase = referenceBattlePhase;
            this.previewModifier = previewModifier;
            this.storeInSaveData = storeInSaveData;
            this.lifeSpan = modifier.lifeSpan;
            this.delay = modifier.delay;
            // Each ModifierReference generates a new ModifierID, so every RuntimeModifier gets its
            // own identity for removal and lookup.
            this.modifierRef = new ModifierReference(this);
            this.deletedForPreview = false;
            if (debugSource == null && !previewModifier)
            {
                this.debugSource = GenerateDebugSourceFromStackTrace();
            }
            else
            {
                this.debugSource = debugSource;
            }
        }

        /// <summary>
        /// Resets lifeSpan from the modifier, clears the preview deletion mark and takes a new
        /// reference phase, so an instance can be reused without building a new one.
        /// </summary>
        public void Recycle(Battle.TurnPhase referenceBattlePhase, string debugSource = null)
        {
            lifeSpan = modifier.lifeSpan;
            deletedForPreview = false;
            this.referenceBattlePhase = referenceBattlePhase;
            if (debugSource == null && !previewModifier)
            {
                this.debugSource = GenerateDebugSourceFromStackTrace();
            }
            else
            {
                this.debugSource = debugSource;
            }
        }

        /// <summary>
        /// Points the modifier and its reference back at this instance and the given attribute. The
        /// save flag is set so the modifier is written out again on the next save.
        /// </summary>
        public void RestoreFromSaveData(IRuntimeAttribute runtimeAttribute)
        {
            modifier.attribute = runtimeAttribute.AttributeDescriptor;
            storeInSaveData = true;
            modifier.SetRuntimeAttribute(runtimeAttribute);
            modifierRef.SetRuntimeModifier(this);
            debugSource = "[Restored from saved Data] " + debugSource;
        }

        public bool ShouldStoreInSaveData()
        {
            if (storeInSaveData == false || previewModifier)
            {
                return false;
            }

            // Turn and battle lifespans end with a battle, so these modifiers are left out of save
            // data with a warning.
            if (modifier.lifeSpanType == LifeSpan.Turn || modifier.lifeSpanType == LifeSpan.NumberOfBattles)
            {
                Debug.LogWarning($"[RuntimeModifier] Modifier for {modifier.attribute.name} won't be stored in saveData, because it's lifespan is {modifier.lifeSpanType}, you are probably saving during battle");
                return false;
            }

            return true;
        }

        #region properties

        public ModifierReference ModifierRef
        {
            get { return modifierRef;}
        }

        public string DebugSource
        {
            get { return debugSource;}
        }

        #endregion

        /// <summary>
        /// Checks run in order: a pending delay, then removal for a preview, then the rule that
        /// preview modifiers count only when a preview config is given, then simulated phase ends.
        /// For example, a turn modifier with lifeSpan 1 whose reference phase is in
        /// battlePhasesToSimulate is ignored, as if that phase had already expired it.
        /// </summary>
        public bool ShouldIgnoreModifier(PreviewConfig previewConfig)
        {
            // Ignore modifiers that are in a delay-phase.
            if (delay > 0)
            {
                return true;
            }

            // Ignore all Battle Duration "Preview modifiers" whenever UI wants to recompute the preview values
            if (previewConfig != null && deletedForPreview)
            {
                return true;
            }

            // Ignore battle duration and permanent preview modifiers during computation
            bool shouldIgnore = previewModifier && previewConfig == null;

            // Simulate end of battle phases and ignore modifiers that expire on new phase beginning with lifeSpan 1
            // Note: Ignore that reduces lifeSpan from 1 and lifeSpan is already 0 is handled in RemoveModifier.
            // Note: Ignore that reduces lifeSpan from 2 to 1 is handled in UpdateValues -> UpdateLifeSpan
            if (shouldIgnore == false && previewConfig != null && previewConfig.battlePhasesToSimulate != null &&
                referenceBattlePhase != Battle.TurnPhase.Invalid &&
                modifier.lifeSpanType == LifeSpan.Turn && lifeSpan == 1)
            {
                shouldIgnore = previewConfig.battlePhasesToSimulate.Contains(referenceBattlePhase);
            }

            return shouldIgnore;
        }

        #region UI

        public void DebugDrawGUI()
        {
            if (modifier.lifeSpanType == LifeSpan.Permanent)
            {
                GUILayout.Label($"- Permanent Modifier");
            }
            else
            {
                var lifeSpanLabel = $"- {modifier.lifeSpanType} : {lifeSpan}/{modifier.lifeSpan}";
                // The delay part is shown only when the modifier has a configured delay.
                if (modifier.delay > 0)
                {
                    lifeSpanLabel += $", Delay : {delay}/{modifier.delay}";
                }

                GUILayout.Label(lifeSpanLabel);
            }

            GUILayout.BeginHorizontal();
            GUILayout.Space(12);
            GUILayout.BeginVertical();

            EVROLIN.DebugGUI.Helpers.LabelField("ModifierID", modifierRef);
            EVROLIN.DebugGUI.Helpers.LabelField("Store in saveData", storeInSaveData);
            EVROLIN.DebugGUI.Helpers.LabelField("ReferenceBattlePhase", $"{modifier.attribute.battlePhaseHookType}/{referenceBattlePhase}");

            if (previewModifier)
            {
                GUILayout.Label("Preview Modifier: true");
            }

            if (debugSource != null)
            {
                EVROLIN.DebugGUI.Helpers.LabelField("Source", debugSource);
            }

            modifier.DebugDrawGUI();

            GUILayout.EndVertical();
            GUILayout.EndHorizontal();
        }

        #endregion

        /// <summary>
        /// Walks frames from the innermost outward and returns "file at line N" for the first frame
        /// whose file name is not in filesToIgnore. Returns null if every frame is filtered out.
        /// </summary>
        static string GenerateDebugSourceFromStackTrace()
        {
            var stackTrace = new StackTrace(fNeedFileInfo: true);
            for (var i = 0; i < stackTrace.FrameCount; i ++)
            {
                var sf = stackTrace.GetFrame(i);
                var fileName = Path.GetFileName(sf.GetFileName());
                if (!filesToIgnore.Contains(fileName))
                {
                    return $"{fileName} at line {sf.GetFileLineNumber()}";
                }
            }

            return null;
        }
    }
}
