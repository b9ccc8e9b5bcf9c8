/*
 * Collects what a card effect shows before it is played: text arguments for its description, and
 * visual previews of range cells, pushes, fire, electrocution and paths. Each kind has its own
 * flag. The effect flag is fixed at construction, while the text flag can change afterwards, and
 * every Add call is a no-op when its flag is off. The EffectPreview and each of its lists are
 * created on first use, so a list for a kind never added stays null.
 */
using System.Collections.Generic;
using CardEngine.CardEffect.CardsSelectors;
using EVROLIN;
using EVROLIN.Navigation;
using UnityEngine;
using UnityEngine.Localization;

namespace CardEngine.CardEffect
{
    /// <summary>
    /// Three points that describe one push: where it starts, where it would end, and an
    /// intersection point.
    /// </summary>
    public class PushPreview
    {
        public Vector3 pushStart;
        public Vector3 pushDestination;
        public Vector3 pushIntersection;
    }

    /// <summary>
    /// Each list is null until its first entry is added.
    /// </summary>
    public class EffectPreview
    {
        public List<NavigationNode> effectRange;
        public List<PushPreview> pushPreviews;
        public List<FirePreview> firePreviews;
        public List<ElectrocutionPreview> electrocutionPreviews;
        public List<List<NavigationNode>> paths;
    }

    public partial class PreviewContext
    {
        /// <summary>
        /// Readonly, unlike prepareSmartStringArgs, which is a public field that can be switched
        /// after construction.
        /// </summary>
        private readonly bool previewEffect;
        public bool prepareSmartStringArgs;

        private EffectPreview effectPreview;
        private Dictionary<string, string> smartStringArgs;
        private readonly LocalizedString localizedString;


        /// <summary>
        /// Passing an existing preview or argument dictionary makes later calls add to it. With
        /// both flags false nothing can be collected, which is logged as an error.
        /// </summary>
        public PreviewContext(bool prepareSmartStringArgs = false, bool previewEffect = false,
            EffectPreview effectPreview = null, Dictionary<string, string> smartStringArgs = null,
            LocalizedString localizedString = null)
        {
            this.prepareSmartStringArgs = prepareSmartStringArgs;
            this.previewEffect = previewEffect;
            this.effectPreview = effectPreview;
            this.smartStringArgs = smartStringArgs;
            this.localizedString = localizedString;
            if (!previewEffect && !prepareSmartStringArgs)
            {
                Debug.LogError("Both previewEffect and prepareSmartStringArgs are false");
            }
        }

        /// <summary>
        /// Sets the key to null, overwriting any value already stored under it.
        /// </summary>
        public void CreateEmptySmartStringArg(string arg)
        {
            if (prepareSmartStringArgs)
            {
                smartStringArgs ??= new Dictionary<string, string>();
                smartStringArgs[arg] = null;
            }
        }

        public void AddRangePreview(NavigationNode cell)
        {
            if (previewEffect)
            {
                effectPreview ??= new EffectPreview();
                effectPreview.effectRange ??= new List<NavigationNode>();
                effectPreview.effectRange.Add(cell);
            }
        }

        public void AddFirePreview(NavigationNode cell, int damage)
        {
            if (previewEffect)
            {
                effectPreview ??= new EffectPreview();
                effectPreview.firePreviews ??= new List<FirePreview>();
                effectPreview.firePreviews.Add(new FirePreview() { cell = cell, damage = damage });
            }
        }

        public void AddPathPreview(List<NavigationNode> path)
        {
            if (previewEffect)
            {
                effectPreview ??= new EffectPreview();
                effectPreview.paths ??= new List<List<NavigationNode>>();
                effectPreview.paths.Add(path);
            }
        }

        public void AddElectrocutionPreview(NavigationNode cell, int damage)
        {
            if (previewEffect)
            {
                effectPreview ??= new EffectPreview();
                effectPreview.electrocutionPreviews ??= new List<ElectrocutionPreview>();
                effectPreview.electrocutionPreviews.Add(new ElectrocutionPreview() { cell = cell, damage = damage });
            }
        }

        /// <summary>
        /// Appends all cells in order. A null list makes AddRange throw.
        /// </summary>
        public void AddRangePreview(List<NavigationNode> cells)
        {
            if (previewEffect)
            {
                effectPreview ??= new EffectPreview();
                effectPreview.effectRange ??= new List<NavigationNode>();
                effectPreview.effectRange.AddRange(cells);
            }
        }

        public void AddPushPreview(Vector3 pushStart, Vector3 pushDestination, Vector3 pushIntersection)
        {
            if (previewEffect)
            {
                effectPreview ??= new EffectPreview();
                effectPreview.pushPreviews ??= new List<PushPreview>();
                effectPreview.pushPreviews.Add(new PushPreview()
                {
                    pushStart = pushStart,
                    pushDestination = pushDestination,
                    pushIntersection = pushIntersection
                });
            }
        }

        public bool PreviewEffect => previewEffect;
        public bool PrepareSmartStringArgs => prepareSmartStringArgs;
    }
}
