// Stand-in for the game: content packs, their providers and the loading pass that fills the catalogs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using RoR2.Skills;
using UnityEngine;

namespace RoR2.ContentManagement
{
    public static class ContentManager
    {
        public delegate void AddContentPackProviderDelegate(IContentPackProvider contentPackProvider);
        public delegate void CollectContentPackProvidersDelegate(AddContentPackProviderDelegate addContentPackProvider);
        public static event CollectContentPackProvidersDelegate collectContentPackProviders;
        internal static readonly List<ContentPack> packs = new List<ContentPack>();
        internal static readonly List<GameObject> networkPrefabs = new List<GameObject>();

        /// <summary>The loading pass: every provider's three steps run to the end, then the catalogs are filled.</summary>
        internal static void Load()
        {
            var providers = new List<IContentPackProvider>();
            collectContentPackProviders?.Invoke(providers.Add);
            packs.Clear();
            foreach (var p in providers)
            {
                Run(p.LoadStaticContentAsync(new LoadStaticContentAsyncArgs()));
                var args = new GetContentPackAsyncArgs();
                Run(p.GenerateContentPackAsync(args));
                packs.Add(args.output);
            }
            foreach (var p in providers) Run(p.FinalizeAsync(new FinalizeAsyncArgs()));

            BodyCatalog.Set(LegacyResourcesAPI.BodyPrefabs.Concat(packs.SelectMany(p => p.bodyPrefabs)));
            Fill(SurvivorCatalog.survivorDefs, p => p.survivorDefs);
            Fill(MasterCatalog.masterPrefabs, p => p.masterPrefabs);
            Fill(SkillCatalog.skillDefs, p => p.skillDefs);
            Fill(SkillCatalog.skillFamilies, p => p.skillFamilies);
            BuffCatalog.Set(packs.SelectMany(p => p.buffDefs));
            Fill(EffectCatalog.effectDefs, p => p.effectDefs);
            Fill(EntityStateCatalog.stateTypes, p => p.entityStateTypes);
            Fill(networkPrefabs, p => p.networkedObjectPrefabs);
        }
        static void Fill<T>(List<T> catalog, Func<ContentPack, IEnumerable<T>> part)
        {
            catalog.Clear();
            catalog.AddRange(packs.SelectMany(part));
        }
        /// <summary>Runs a coroutine to its end, entering the enumerators it yields.</summary>
        static void Run(IEnumerator routine)
        {
            // Runs every step within this one call, while the game drives these coroutines over
            // frames during loading.
            var stack = new Stack<IEnumerator>();
            stack.Push(routine);
            while (stack.Count > 0)
                if (!stack.Peek().MoveNext()) stack.Pop();
                else if (stack.Peek().Current is IEnumerator inner) stack.Push(inner);
        }
    }

    /// <summary>One pack's assets of a kind.</summary>
    public class NamedAssetCollection<T> : IEnumerable<T>
    {
        readonly List<T> assets = new List<T>();
        public void Add(T[] newAssets) => assets.AddRange(newAssets);
        internal void CopyFrom(NamedAssetCollection<T> src) { assets.Clear(); assets.AddRange(src.assets); }
        public IEnumerator<T> GetEnumerator() => assets.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ContentPack
    {
        public string identifier { get; private set; }
        public readonly NamedAssetCollection<GameObject> bodyPrefabs = new NamedAssetCollection<GameObject>(),
            masterPrefabs = new NamedAssetCollection<GameObject>(), networkedObjectPrefabs = new NamedAssetCollection<GameObject>();
        public readonly NamedAssetCollection<SurvivorDef> survivorDefs = new NamedAssetCollection<SurvivorDef>();
        public readonly NamedAssetCollection<SkillDef> skillDefs = new NamedAssetCollection<SkillDef>();
        public readonly NamedAssetCollection<SkillFamily> skillFamilies = new NamedAssetCollection<SkillFamily>();
        public readonly NamedAssetCollection<BuffDef> buffDefs = new NamedAssetCollection<BuffDef>();
        public readonly NamedAssetCollection<EffectDef> effectDefs = new NamedAssetCollection<EffectDef>();
        public readonly NamedAssetCollection<Type> entityStateTypes = new NamedAssetCollection<Type>();

        public static void Copy(ContentPack src, ContentPack dest)
        {
            dest.identifier = src.identifier;
            dest.bodyPrefabs.CopyFrom(src.bodyPrefabs); dest.masterPrefabs.CopyFrom(src.masterPrefabs);
            dest.networkedObjectPrefabs.CopyFrom(src.networkedObjectPrefabs); dest.survivorDefs.CopyFrom(src.survivorDefs);
            dest.skillDefs.CopyFrom(src.skillDefs); dest.skillFamilies.CopyFrom(src.skillFamilies); dest.buffDefs.CopyFrom(src.buffDefs);
            dest.effectDefs.CopyFrom(src.effectDefs); dest.entityStateTypes.CopyFrom(src.entityStateTypes);
        }
    }

    public interface IContentPackProvider
    {
        string identifier { get; }
        IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args);
        IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args);
        IEnumerator FinalizeAsync(FinalizeAsyncArgs args);
    }
    /// <summary>
    /// Progress is ignored in this stub; the game passes it on to its loading progress.
    /// </summary>
    public class LoadStaticContentAsyncArgs { public void ReportProgress(float progress) { } }
    public class GetContentPackAsyncArgs
    {
        public readonly ContentPack output = new ContentPack();
        public void ReportProgress(float progress) { }
    }
    public class FinalizeAsyncArgs { public void ReportProgress(float progress) { } }
}
