using EntityStates;
using RoR2;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using UnityEngine;
using UnityEngine.Networking;

namespace HiruzenMod
{
public sealed class LightningCast : BaseSkillState
{
	const float Duration = 0.4f, Release = 0.15f;
	bool fired;
	Gesture g;
	public const int MaxChains = 8;
	public override void OnEnter()
	{
		base.OnEnter();
		characterBody.SetAimTimer(1.2f);
		StartAimMode(1.2f, false);
		var vis = CharVisual.Find(characterBody);
		if (vis) { g = new Gesture { clip = "sptypespt00", startF = 2, endF = 16, duration = 0.48f }; vis.PlayGesture(g); }
		Snd.Voice(characterBody, "Lightning", 1.1f, false);
	}
	public override void FixedUpdate()
	{
		base.FixedUpdate();
		// fired makes the discharge happen once per cast, 0.15 s in.
		if (!fired && fixedAge >= Release)
		{
			fired = true;
			// Damage runs only on the server; the sound plays on every instance.
			if (NetworkServer.active) Discharge(characterBody, GetAimRay(), HandPoint());
			Snd.Sfx("S_Raikiri", gameObject);
		}
		// Only the authority ends the state, after 0.4 s.
		if (isAuthority && fixedAge >= Duration) outer.SetNextStateToMain();
	}
	Vector3 HandPoint()
	{
		var vis = CharVisual.Find(characterBody);
		var hand = vis ? vis.Bone("r hand") : null;
		// Without a visual or hand bone, the bolt starts 0.6 m in front of the body's core.
		return hand ? hand.position : characterBody.corePosition + characterDirection.forward * 0.6f;
	}
	public override void OnExit()
	{
		if (g != null) CharVisual.Find(characterBody)?.EndGesture(g, 0.12f);
		base.OnExit();
	}
	public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.PrioritySkill; }

	// the struck target: the nearest mob along the aim line, else the visible mob closest to
	// the aim direction within 9 degrees.
	public static HurtBox PrimaryTarget(CharacterBody owner, Ray aim, float range, out Vector3 end)
	{
		end = aim.GetPoint(range);
		float w = range;
		// A world hit shortens the sweep, so mobs behind a wall are not struck and the bolt ends
		// at the wall.
		if (Physics.Raycast(aim, out var hw, range, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) { w = hw.distance; end = hw.point; }
		HurtBox primary = null; float best = float.MaxValue;
		foreach (var h in Physics.SphereCastAll(aim, 0.9f, w, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
		{
			var hb = h.collider.GetComponent<HurtBox>();
			if (!Combat.Target(hb, owner)) continue;
			// SphereCastAll reports distance 0 for colliders already overlapping the sphere at the
			// origin, so those are ranked by projecting their point onto the aim line instead.
			float d = h.distance > 0 ? h.distance : Vector3.Dot(Combat.Point(hb, aim.origin) - aim.origin, aim.direction);
			if (d < best) { best = d; primary = hb; }
		}
		if (primary) { end = Combat.Point(primary, aim.origin); return primary; }
		float ang = 9f;
		// This sphere sits halfway along the aim and covers its whole length: for range 42 it is
		// centred 21 m out with radius 23.
		foreach (var hb in Combat.Around(owner, aim.origin + aim.direction * range * 0.5f, range * 0.5f + 2f, false))
		{
			var to = hb.transform.position - aim.origin;
			float a = Vector3.Angle(to, aim.direction);
			if (a < ang && to.magnitude < range && Combat.Visible(aim.origin, Combat.Point(hb, aim.origin))) { ang = a; primary = hb; }
		}
		if (primary) end = Combat.Point(primary, aim.origin);
		return primary;
	}
	// the discharge from one Raikiri: full strength to the primary target, then a chain to the
	// nearest mobs not yet struck. A Soaked primary takes 1.5x damage and lengthens the chain
	// (8 jumps of 16 instead of 3 of 10); Soaked mobs take 1.5x from the chain and pull the arc.
	public static void Discharge(CharacterBody owner, Ray aim, Vector3 hand)
	{
		var primary = PrimaryTarget(owner, aim, 42f, out var end);
		// One crit roll is shared by the primary hit and every chain hit.
		bool crit = owner.RollCrit();
		Fx.Emit(Fx.Bolt, end, 0.45f, hand);
		Fx.Emit(Fx.CastFlash, hand, 1.4f, hand, 0, new Color(0.7f, 0.88f, 1f, 1f));

		// Vortices along the bolt line are electrified before the miss check, so this happens even
		// when no mob is struck. It iterates a copy of Active.
		foreach (var v in VortexActor.Active.ToArray())
			if (v && v.Live && !v.electrified && SegmentHits(v, hand, end)) v.Electrify(owner);

		if (!primary) { Combat.Trace?.Invoke($"LIGHTNING miss end={end}"); return; }
		// Keyed by HealthComponent so several hurtboxes of one body count once, and the primary is
		// never chained back to.
		var struck = new HashSet<HealthComponent> { primary.healthComponent };
		var pb = primary.healthComponent.body;
		bool primarySoaked = pb && pb.HasBuff(Plugin.Soaked);
		Combat.Source = "Lightning";
		// Coefficient 6, or 9 on a Soaked primary; chain hits use 3, or 4.5 when Soaked.
		Combat.Deal(owner, primary, end, 6f * (primarySoaked ? 1.5f : 1f), 1f, crit, aim.direction * 600f, DamageType.Stun1s, null, DamageColorIndex.Default, DamageSource.Secondary);
		ElectrifyAt(owner, end);

		int chainMax = primarySoaked ? MaxChains : 3;
		float reach = primarySoaked ? 16f : 10f;
		// Each jump starts from the last struck point, so the chain can travel up to chainMax ×
		// reach: 30 m dry, 128 m Soaked.
		var from = end;
		int n = 0;
		for (int i = 0; i < chainMax; i++)
		{
			HurtBox next = null;
			float best = float.MaxValue;
			foreach (var hb in Combat.Around(owner, from, reach, true))
			{
				if (struck.Contains(hb.healthComponent)) continue;
				var b = hb.healthComponent.body;
				// Squared distance times 0.25 halves the effective distance of a Soaked mob: a
				// Soaked mob 8 m away scores 16 and beats a dry one at 5 m, which scores 25.
				float d = (Combat.Point(hb, from) - from).sqrMagnitude * (b && b.HasBuff(Plugin.Soaked) ? 0.25f : 1f);
				if (d < best) { best = d; next = hb; }
			}
			if (!next) break;
			struck.Add(next.healthComponent);
			var nb = next.healthComponent.body;
			bool soaked = nb && nb.HasBuff(Plugin.Soaked);
			var at = Combat.Point(next, from);
			Combat.Source = "LightningChain";
			Combat.Deal(owner, next, at, 3f * (soaked ? 1.5f : 1f), 0.35f, crit, Vector3.zero, DamageType.Generic, null, DamageColorIndex.Default, DamageSource.Secondary);
			Fx.Emit(Fx.Bolt, at, 0.3f, from, n + 1);
			ElectrifyAt(owner, at);
			from = at; n++;
		}
		Combat.Trace?.Invoke($"LIGHTNING primary={(pb ? pb.name : "?")} soaked={primarySoaked} chains={n}");
	}

	// electrify every live vortex that holds the struck point.
	static void ElectrifyAt(CharacterBody owner, Vector3 p)
	{
		foreach (var v in VortexActor.Active.ToArray())
			if (v && v.Live && !v.electrified && v.Contains(p, 1f)) v.Electrify(owner);
	}
	// whether the strike line from a to b passes through v — samples along the line.
	static bool SegmentHits(VortexActor v, Vector3 a, Vector3 b)
	{
		// Tests 13 evenly spaced points, both ends included; a 42 m strike gives points 3.5 m
		// apart.
		for (int i = 0; i <= 12; i++)
			if (v.Contains(Vector3.Lerp(a, b, i / 12f), 0f)) return true;
		return false;
	}
}

// The extracted assets: character models with their skins, the clip table the whole kit
// shares, and the icons.
[Serializable] public class PoseData { public float[] p, q, s; }
[Serializable] public class BoneData { public string name; public int parent; public PoseData rest; }
[Serializable] public class MeshData
{
	public string name, texture;
	public float[] color, v, n, uv, bw; public int[] bi, tri;
}
[Serializable] public class FrameData { public PoseData[] bones; }
[Serializable] public class ClipData { public string name; public float duration; public bool loop; public FrameData[] frames; }
[Serializable] public class ModelData { public BoneData[] bones; public MeshData[] meshes; public ClipData[] clips; }
[Serializable] public class ClipMeta
{
	public string name, staff;
	public int frames;
	public float duration;
	public bool enma;
	public float[] A, B, RH, LH;
}
[Serializable] public class ClipMetaFile { public float scale; public ClipMeta[] clips; }

public static class Media
{
	public static string Assets => Path.Combine(Path.GetDirectoryName(Plugin.Instance.Info.Location), "Assets");
	public static T Read<T>(string path)
	{
		using (var f = File.OpenRead(path))
			return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(f);
	}

	static Dictionary<string, ModelData> models;
	static readonly Dictionary<string, ClipMeta> meta = new Dictionary<string, ClipMeta>();

	public static void Load()
	{
		var sw = Stopwatch.StartNew();
		models = HiruzenPack.Load(Path.Combine(Assets, "HiruzenModels.bin"));
		var cm = Read<ClipMetaFile>(Path.Combine(Assets, "HiruzenClips.json"));
		// A later entry with the same name replaces an earlier one.
		foreach (var c in cm.clips) meta[c.name] = c;
		Plugin.Log.LogInfo("HIRUZEN_MEDIA models=" + String.Join(",", models.Keys.ToArray()) + " clipMeta=" + meta.Count + " ms=" + sw.ElapsedMilliseconds);
	}
	/// <summary>
	/// False until Load has run; Model requires Load to have run and throws for a role it does not
	/// hold.
	/// </summary>
	public static bool HasModel(string role) { return models != null && models.ContainsKey(role); }
	public static ModelData Model(string role)
	{
		if (!models.TryGetValue(role, out var m)) throw new InvalidDataException("Hiruzen model missing: " + role);
		return m;
	}
	public static ClipMeta Meta(string clip) { ClipMeta g; return meta.TryGetValue(clip, out g) ? g : null; }

	// disk textures, cached — looked up in Assets, then Assets/VFX; a missing file is cached as null.
	static readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();
	public static Texture2D Texture(string file)
	{
		if (String.IsNullOrEmpty(file)) return null;
		if (textures.TryGetValue(file, out var cached)) return cached;
		var p = Path.Combine(Assets, file);
		if (!File.Exists(p)) p = Path.Combine(Assets, "VFX", file);
		// The null is cached, so a file added later is not picked up until the cache is rebuilt.
		if (!File.Exists(p)) return textures[file] = null;
		var t = new Texture2D(2, 2);
		ImageConversion.LoadImage(t, File.ReadAllBytes(p));
		t.wrapMode = TextureWrapMode.Repeat;
		// Must follow LoadImage, because mipmapCount depends on the loaded size.
		LoadAuthoredMips(t, p);
		return textures[file] = t;
	}

	// authored mip levels from <stem>.mip<n>.png beside the texture replace the generated ones;
	// levels beyond the files keep the generated chain.
	static void LoadAuthoredMips(Texture2D t, string path)
	{
		if (t.mipmapCount < 2) return;
		// Drops the four-character extension: "rock.png" looks for "rock.mip1.png",
		// "rock.mip2.png" and so on.
		string stem = path.Substring(0, path.Length - 4);
		int got = 0;
		for (int m = 1; m < t.mipmapCount; m++)
		{
			string p = stem + ".mip" + m + ".png";
			// Stops at the first missing level, so a mip3 file without a mip2 file is ignored.
			if (!File.Exists(p)) break;
			var mt = new Texture2D(2, 2, TextureFormat.RGBA32, false);
			ImageConversion.LoadImage(mt, File.ReadAllBytes(p));
			// Level m is the base size shifted right by m, clamped to 1: 256×128 at m = 3 expects
			// 32×16.
			int ew = Math.Max(1, t.width >> m), eh = Math.Max(1, t.height >> m);
			if (mt.width == ew && mt.height == eh) { t.SetPixels32(mt.GetPixels32(), m); got++; }
			else Plugin.Log?.LogWarning("HIRUZEN_MIPS size mismatch " + p);
			UnityEngine.Object.Destroy(mt);
		}
		if (got > 0)
		{
			// Apply(false) uploads without regenerating mips, which would overwrite the authored
			// levels just written.
			t.Apply(false);
			Plugin.Log?.LogInfo("HIRUZEN_MIPS " + Path.GetFileName(path) + " levels=" + got + " of " + (t.mipmapCount - 1) + " fmt=" + t.format);
		}
	}

	// Role names give Assets/Icons/<role>.png; roles without an authored icon get a
	// generated placeholder (PlaceholderIcons).
	static readonly Dictionary<string, Sprite> icons = new Dictionary<string, Sprite>();
	public static Sprite Icon(string role)
	{
		Sprite cached;
		if (icons.TryGetValue(role, out cached)) return cached;
		var p = Path.Combine(Assets, "Icons", role + ".png");
		Texture2D t;
		if (File.Exists(p)) { t = new Texture2D(2, 2); ImageConversion.LoadImage(t, File.ReadAllBytes(p)); }
		else t = PlaceholderIcons.Make(role);
		t.wrapMode = TextureWrapMode.Clamp;
		// Centre-crops to a square: a 200×128 image gives a 128 square offset 36 px from the left.
		int s = Math.Min(t.width, t.height);
		return icons[role] = Sprite.Create(t, new Rect((t.width - s) / 2, (t.height - s) / 2, s, s), Vector2.one * 0.5f);
	}
}

// Placeholder icons: element-colored faces with a clear mark until authored art is dropped in.
public static class PlaceholderIcons
{
	// the shared palette: 0 water, 1 lightning, 2 wind, 3 fire, anything else earth.
	public static Color ElementColor(int e)
	{
		switch (e)
		{
			case 3: return new Color(1.00f, 0.42f, 0.10f); // fire
			case 2: return new Color(0.45f, 0.95f, 0.55f); // wind
			case 1: return new Color(0.75f, 0.85f, 1.00f); // lightning
			case 0: return new Color(0.18f, 0.55f, 1.00f); // water
		}
		return new Color(0.62f, 0.45f, 0.26f);             // earth
	}

	public static Texture2D Make(string role)
	{
		int n = 128;
		var t = new Texture2D(n, n, TextureFormat.RGBA32, false);
		var px = new Color[n * n];
		var col = new Color(0.12f, 0.10f, 0.09f);      // face / field
		var mark = new Color(0.95f, 0.80f, 0.35f);     // staff / weapons
		int el = role == "water" ? 0 : role == "lightning" ? 1 : role == "wind" ? 2 :
			role == "fire" ? 3 : role == "earth" ? 4 : -1;
		if (el >= 0) { mark = ElementColor(el); col = Color.Lerp(mark, Color.black, 0.72f); }
		if (role == "soaked")
		{
			// the wet field: dark water, a clear drop in the center.
			col = new Color(0.05f, 0.12f, 0.25f);
			mark = new Color(0.35f, 0.7f, 1f);
		}
		for (int y = 0; y < n; y++) for (int x = 0; x < n; x++)
		{
			// u and v run from -1 to 1 over pixel centres; row 0 is the bottom in Unity textures,
			// so v > 0 is the upper half.
			float u = (x - (n - 1) / 2f) / ((n - 1) / 2f), v = (y - (n - 1) / 2f) / ((n - 1) / 2f);
			// Brightens from 0.85 at the bottom row to just under 1.15 at the top.
			float shade = Mathf.Lerp(0.85f, 1.15f, y / (float)n);
			// Multiplying a Color by a float also scales alpha, so alpha is reset to opaque.
			var p = col * shade; p.a = 1;
			bool on = false;
			switch (role)
			{
				// a staff across the diagonal
				case "staff": on = Mathf.Abs(u + v) < 0.16f && Mathf.Abs(u) < 0.8f; if (Mathf.Abs(u + v) < 0.2f && Mathf.Abs(u) > 0.66f) p = new Color(0.9f, 0.75f, 0.35f); break;
				// shuriken: a four-pointed star within the circle
				case "shuriken": { float a = Mathf.Atan2(v, u), rr = Mathf.Sqrt(u * u + v * v); on = rr < 0.75f * (0.35f + 0.65f * Mathf.Pow(Mathf.Abs(Mathf.Cos(a * 2)), 6)) && rr > 0.12f; } break;
				// Enma: the grip ring with the staff stroke above it
				case "enma": on = (u * u + (v - 0.1f) * (v - 0.1f) < 0.30f && v > -0.4f) || (Mathf.Abs(u) > 0.35f && Mathf.Abs(u) < 0.55f && v > 0.2f && v < 0.6f); break;
				// the cycle: an open ring
				case "cycle": { float rr = Mathf.Sqrt(u * u + v * v); on = rr > 0.45f && rr < 0.62f && Mathf.Atan2(v, u) > -2.4f; } break;
				// water: drop
				case "water": on = u * u + (v + 0.15f) * (v + 0.15f) < 0.22f || (Mathf.Abs(u) < (0.6f - v) * 0.55f && v > -0.15f && v < 0.7f); break;
				// lightning: jagged bolt
				case "lightning": on = Mathf.Abs(u - (v > 0 ? v * 0.5f - 0.15f : v * 0.5f + 0.15f)) < 0.14f && Mathf.Abs(v) < 0.8f; break;
				// wind: two strokes
				case "wind": on = Mathf.Abs(Mathf.Sin(u * 4 + v * 2) * 0.25f - v) < 0.09f || Mathf.Abs(Mathf.Sin(u * 4 + 1) * 0.25f - v + 0.4f) < 0.07f; break;
				// fire: flame
				case "fire": on = Mathf.Abs(u) < (0.55f - Mathf.Abs(v + 0.1f) * 0.5f) * (1 - Mathf.Max(0f, v) * 1.1f) && v < 0.75f && v > -0.7f; break;
				// earth: stone block with seams
				case "earth": on = v < 0.1f && v > -0.65f && Mathf.Abs(u) < 0.7f && !(Mathf.Abs(v + 0.28f) < 0.04f) && !(Mathf.Abs(u) < 0.03f && v > -0.28f); break;
				// vault of scrolls: a scroll with an arrow
				case "vault": on = (Mathf.Abs(u) < 0.08f && v < 0.3f) || (Mathf.Abs(u - 0.2f + v * 0.3f) < 0.1f && v > 0.3f && v < 0.75f); break;				// five styles: five element dots around the ring
				case "fivestyle": { for (int k = 0; k < 5; k++)
					{
						// 1.2566 is a fifth of a turn and 1.57 a quarter turn, so the first dot
						// sits at the top. k also picks the dot's colour, earth included at k = 4.
						float a = k * 1.2566f + 1.57f, ox = Mathf.Cos(a) * 0.45f, oy = Mathf.Sin(a) * 0.45f;
						// Dot radius is 0.2, since 0.2² = 0.04.
						if ((u - ox) * (u - ox) + (v - oy) * (v - oy) < 0.04f) { on = true; mark = ElementColor(k); break; }
					} } break;
				// soaked: a drop on the water field
				case "soaked": on = u * u + (v + 0.15f) * (v + 0.15f) < 0.25f || (Mathf.Abs(u) < (0.65f - v) * 0.6f && v > -0.15f && v < 0.75f); break;
				// portrait: a head and shoulders
				case "portrait": on = (u * u + (v - 0.15f) * (v - 0.15f) < 0.22f || (v < -0.25f && Mathf.Abs(u) < 0.6f)); break;
				default: on = Mathf.Abs(u) < 0.3f && Mathf.Abs(v) < 0.3f; break;
			}
			px[y * n + x] = on ? mark : p;
		}
		t.SetPixels(px); t.Apply();
		return t;
	}
}
}
