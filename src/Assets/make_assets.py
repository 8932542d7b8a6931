# Generator of placeholder data for the plug-in: writes HiruzenModels.bin and HiruzenClips.json beside itself.
import json, math, os, struct

HERE = os.path.dirname(os.path.abspath(__file__))
ID_Q, ONE = (0.0, 0.0, 0.0, 1.0), (1.0, 1.0, 1.0)

# ---- rigs: (suffix, parent suffix, world position in metres); +Y up, +Z forward, +X right ----
def humanoid():
    b = [("trall", None, (0, 0, 0)), ("pelvis", "trall", (0, .93, 0)), ("spine", "pelvis", (0, 1.03, 0)),
         ("spine1", "spine", (0, 1.22, 0)), ("neck", "spine1", (0, 1.44, 0)), ("head", "neck", (0, 1.52, 0)),
         ("kuti_down", "head", (0, 1.50, .07))]
    for s, x in (("r", 1), ("l", -1)):
        b += [(s + " clavicle", "spine1", (.03 * x, 1.40, 0)), (s + " upperarm", s + " clavicle", (.17 * x, 1.40, 0)),
              (s + " forearm", s + " upperarm", (.19 * x, 1.12, 0)), (s + " hand", s + " forearm", (.20 * x, .88, 0))]
        if s == "r":  # only the right fingers are named (item anchors)
            b += [(s + " finger22", s + " hand", (.20 * x, .80, .02)), (s + " finger42", s + " hand", (.20 * x, .80, -.02))]
    for s, x in (("r", 1), ("l", -1)):
        b += [(s + " thigh", "pelvis", (.09 * x, .90, 0)), (s + " calf", s + " thigh", (.09 * x, .49, 0)),
              (s + " foot", s + " calf", (.09 * x, .08, 0)), (s + " toe0", s + " foot", (.09 * x, .02, .13))]
    return b

def chain(names, parent, start, step):
    out, p = [], start
    for i, n in enumerate(names):
        out.append((n, parent if i == 0 else names[i - 1], p))
        p = tuple(a + d for a, d in zip(p, step))
    return out

BATTLE = humanoid() + chain(["tail01", "tail02", "tail03", "tail04", "tail05"], "head", (0, 1.60, -.11), (0, -.06, -.075))
ENMA_S = 1.12  # Enma stands a little taller
ENMA = [(n, p, tuple(c * ENMA_S for c in w)) for n, p, w in humanoid() + [("kuti_j", "head", (0, 1.47, .06))]  # jaw, as CharVisual.Bone's doc names it
        + chain(["tail", "tail1", "tail2", "tail3", "tail4"], "pelvis", (0, .95, -.12), (0, -.06, -.15))
        + chain(["pony01", "pony02", "pony03", "pony04", "pony05"], "head", (0, 1.62, -.11), (0, -.08, -.02))]

def bones(rig, prefix):
    idx = {n: i for i, (n, _, _) in enumerate(rig)}
    world = {n: w for n, _, w in rig}
    out = []
    for n, p, w in rig:
        local = tuple(a - b for a, b in zip(w, world[p])) if p else w
        out.append((prefix + n, idx[p] if p else -1, local))
    return out, idx, world

# ---- meshes ----
def box(lo, hi, bone=0):
    """8-vertex box with corner normals, weighted fully to one bone."""
    v, n, uv, tri = [], [], [], []
    for i in range(8):
        c = [(i >> a) & 1 for a in range(3)]
        v.append(tuple(hi[a] if c[a] else lo[a] for a in range(3)))
        n.append(tuple((2 * c[a] - 1) / math.sqrt(3) for a in range(3)))
        uv.append((c[0], c[1]))
    for a in range(3):
        for s in (0, 1):
            q = [i for i in range(8) if (i >> a) & 1 == s]   # 4 corners, in bit order
            q = [q[0], q[1], q[3], q[2]]                     # cyclic order around the face
            nrm = [0, 0, 0]; nrm[a] = 2 * s - 1
            tri += orient(v, (q[0], q[1], q[2]), nrm) + orient(v, (q[0], q[2], q[3]), nrm)
    return dict(v=v, n=n, uv=uv, bw=[(1, 0, 0, 0)] * 8, bi=[(bone, 0, 0, 0)] * 8, tri=tri)

def orient(v, t, nrm):
    """Unity's winding: cross(b - a, c - a) points along the outward normal."""
    a, b, c = (v[i] for i in t)
    e1, e2 = [b[k] - a[k] for k in range(3)], [c[k] - a[k] for k in range(3)]
    cr = (e1[1] * e2[2] - e1[2] * e2[1], e1[2] * e2[0] - e1[0] * e2[2], e1[0] * e2[1] - e1[1] * e2[0])
    return list(t) if sum(x * y for x, y in zip(cr, nrm)) >= 0 else [t[0], t[2], t[1]]

def merge(parts):
    m = dict(v=[], n=[], uv=[], bw=[], bi=[], tri=[])
    for p in parts:
        base = len(m["v"])
        for k in ("v", "n", "uv", "bw", "bi"): m[k] += p[k]
        m["tri"] += [base + i for i in p["tri"]]
    return m

def seg(world, idx, bone, to, r, s=1.0, below=0.0):
    """Box around the segment bone -> to, thickened by r (and by `below` downwards), floored at y = 0, weighted to bone."""
    a, b = world[bone], world[to]
    lo = [min(a[k], b[k]) - r * s for k in range(3)]; lo[1] = max(0.0, lo[1] - below * s)
    return box(lo, [max(a[k], b[k]) + r * s for k in range(3)], idx[bone])

def body(world, idx, s, extra=()):
    c = lambda b, x, y0, y1, z: box((-x * s, y0 * s, -z * s), (x * s, y1 * s, z * s), idx[b])
    parts = [c("pelvis", .15, .86, 1.03, .10), c("spine1", .16, 1.03, 1.44, .10), c("head", .10, 1.44, 1.72, .11)]
    for side in "rl":
        for b, to, r, below in (("upperarm", "forearm", .05, 0), ("forearm", "hand", .045, .08),   # forearm box holds the hand
                                ("thigh", "calf", .075, 0), ("calf", "foot", .06, 0), ("foot", "toe0", .05, 0)):
            parts.append(seg(world, idx, side + " " + b, side + " " + to, r, s, below))
    return merge(parts + [seg(world, idx, b, to, r, s) for b, to, r in extra])

def kami(world, idx):
    """Headband: a ring round the head plus a tail strip hanging from tail01 along the tail axis."""
    p0, p1 = world["tail01"], world["tail02"]
    d = [b - a for a, b in zip(p0, p1)]; L = math.sqrt(sum(x * x for x in d)); d = [x / L for x in d]
    ring = box((-.11, 1.58, -.12), (.11, 1.63, .12), idx["head"])
    strip = box((-.03, 0, -.008), (.03, .22, .008))          # local frame: y runs along the tail axis
    up = (0, d[2], -d[1])                                      # thickness axis, normal to the strip
    to_rig = lambda q, o: tuple(o[k] + q[0] * (k == 0) + q[1] * d[k] + q[2] * up[k] for k in range(3))
    local = strip["v"]
    strip["v"], strip["n"] = [to_rig(q, p0) for q in local], [to_rig(q, (0, 0, 0)) for q in strip["n"]]
    # dominant bone tail01 (weight .7); the far end is past the 6 cm cloth origin, so Rigs.EditBattleMesh edits it
    strip["bi"] = [(idx["tail01"], idx["tail02"] if y > .1 else idx["head"], 0, 0) for _, y, _ in local]
    strip["bw"] = [(.7, .3, 0, 0)] * 8
    return merge([ring, strip])

def star():
    """Flat four-pointed star in the XZ plane, 1 m tip to tip, 4 cm thick."""
    rim = [((.5 if k % 2 == 0 else .14) * math.cos(k * math.pi / 4), 0, (.5 if k % 2 == 0 else .14) * math.sin(k * math.pi / 4)) for k in range(8)]
    v = [(0, .02, 0), (0, -.02, 0)] + rim
    n = [(0, 1, 0), (0, -1, 0)] + [(math.cos(k * math.pi / 4), 0, math.sin(k * math.pi / 4)) for k in range(8)]
    tri = []
    for k in range(8):
        tri += orient(v, (0, 2 + k, 2 + (k + 1) % 8), (0, 1, 0)) + orient(v, (1, 2 + k, 2 + (k + 1) % 8), (0, -1, 0))
    return dict(v=v, n=n, uv=[(x + .5, z + .5) for x, _, z in v], bw=[(1, 0, 0, 0)] * 10, bi=[(0, 0, 0, 0)] * 10, tri=tri)

# ---- clips: (name, length in 30 fps frames, loop, [(bone, channel, amount)]) ----
# Blank-ish: every bone holds its rest pose except the listed channels, which get two keys, rest -> rest + amount
# (loops get a third key back at rest, so they cycle cleanly). Rotations are degrees about the bone's x/y/z axis.
# Lengths cover the frame ranges the code plays (e.g. skl2_s is played from frame 0 to 52).
ARMS = lambda a, b: [("r upperarm", "rx", a), ("l upperarm", "rx", b)]
BATTLE_CLIPS = [
    ("nut0", 60, True, [("spine1", "rx", 3)]), ("charsel_nut0", 60, True, [("spine1", "rx", 3), ("head", "ry", 5)]),
    ("run1", 20, True, [("r thigh", "rx", -30), ("l thigh", "rx", 30), ("trall", "py", -.03), ("r upperarm", "rx", 20), ("l upperarm", "rx", -20)]),
    ("jmp0", 24, False, [("r thigh", "rx", -35), ("l thigh", "rx", -15)]),   # rise 1..10, crest held at 20
    ("jmp1", 20, True, [("r thigh", "rx", -8), ("l thigh", "rx", 8)]), ("lan0", 12, False, [("trall", "py", -.08)]),
    ("cmb05", 20, False, ARMS(-50, -40) + [("spine1", "ry", 20)]), ("cmb10", 30, False, ARMS(-60, -50) + [("spine1", "ry", -25)]),
    ("cmb17", 30, False, ARMS(-75, -65)), ("cma04", 30, False, ARMS(-110, -110) + [("spine", "rx", 12)]),
    ("cmb19", 30, False, ARMS(-40, -40) + [("spine", "rx", 15)]), ("dsf0", 22, False, [("spine", "rx", 10), ("r upperarm", "rz", 30)]),
    ("itmg0", 22, False, [("r upperarm", "rx", -90)]), ("awa0s", 6, False, [("r upperarm", "rx", -40)]),
    ("skl2_s", 52, False, ARMS(-45, -45)), ("skl3_s", 40, False, ARMS(-60, -30)),
    ("sptypespt00", 16, False, [("r upperarm", "rx", -80)]), ("sptypespt01", 30, False, [("r upperarm", "rz", 60), ("spine1", "ry", 15)]),
    ("sklchg_s", 34, False, ARMS(-30, -30) + [("head", "rx", -10)])]
ENMA_CLIPS = [
    ("E_Idle", 60, True, [("spine1", "rx", 3), ("tail1", "ry", 8)]),
    ("E_Run", 20, True, [("r thigh", "rx", -30), ("l thigh", "rx", 30), ("trall", "py", -.03)]),
    ("E_Jump", 24, False, [("r thigh", "rx", -35), ("l thigh", "rx", -15)]),
    ("E_Fall", 20, True, [("r thigh", "rx", -8), ("l thigh", "rx", 8)]), ("E_Land", 12, False, [("trall", "py", -.08)]),
    ("E_cmb11", 22, False, [("r upperarm", "rx", -80)]), ("E_cmb13", 24, False, [("l upperarm", "rx", -80)]),
    ("E_cmb22", 34, False, ARMS(-120, -120) + [("spine", "rx", 15)])]

def clip_tracks(pools, rig_bones, idx, loop, moves):
    """Ten tracks per bone: (kind 0, constant) or (1, float pool index) holding one value per key."""
    shape = [0, 1, 0] if loop else [0, 1]
    tracks = []
    for bi, (_, _, local) in enumerate(rig_bones):
        vals = [[c] * len(shape) for c in list(local) + list(ID_Q) + list(ONE)]
        for bone, ch, amt in moves:
            if idx[bone] != bi: continue
            a = "xyz".index(ch[1])
            if ch[0] == "p": vals[a] = [local[a] + k * amt for k in shape]
            else: vals[3 + a], vals[6] = [math.sin(math.radians(k * amt) / 2) for k in shape], [math.cos(math.radians(k * amt) / 2) for k in shape]
        for col in vals:
            tracks.append((0, col[0]) if all(x == col[0] for x in col) else (1, pools.add("f", col, 0)))
    return tracks

# ---- pools and the file ----
f2u = lambda x: struct.unpack("<I", struct.pack("<f", x))[0]

class Pools:
    def __init__(self): self.lists, self.seen = {"f": [], "i": []}, {}
    def add(self, kind, vals, stride):
        words = tuple(f2u(float(x)) if kind == "f" else int(x) & 0xFFFFFFFF for x in vals)
        key = (kind, stride, words)
        if key not in self.seen:
            self.seen[key] = len(self.lists[kind]); self.lists[kind].append((words, stride))
        return self.seen[key]

class Out(bytearray):
    def i32(self, x): self += struct.pack("<i", x)
    def f32(self, x): self += struct.pack("<f", x)
    def str(self, s):
        b, n = s.encode("utf-8"), len(s.encode("utf-8"))
        while n >= 0x80: self.append(n & 0x7F | 0x80); n >>= 7
        self.append(n); self += b

def pack(pools, models):
    out = Out(b"HZP1"); out.i32(1)
    planes = {}
    for kind in "fi":
        out.i32(len(pools.lists[kind])); words = []
        for w, stride in pools.lists[kind]:
            out.i32(len(w)); out.i32(stride)
            words += [w[i] if stride <= 0 or i < stride else (w[i] - w[i - stride]) & 0xFFFFFFFF for i in range(len(w))]
        planes[kind] = words
    for kind in "fi":
        out.i32(len(planes[kind]))
        for k in range(4): out += bytes((w >> 8 * k) & 0xFF for w in planes[kind])
    out.i32(len(models))
    for key, (bl, meshes, clips) in models:
        out.str(key); out.i32(len(bl))
        for name, parent, p in bl:
            out.str(name); out.i32(parent)
            for x in list(p) + list(ID_Q) + list(ONE): out.f32(x)
        out.i32(len(meshes))
        for name, tex, color, pidx in meshes:
            out.str(name); out.append(1 if tex else 0)
            if tex: out.str(tex)
            out.i32(len(color)); [out.f32(c) for c in color]
            for p in pidx: out.i32(p)
        out.i32(len(clips))
        for name, dur, loop, frames, tracks in clips:
            out.str(name); out.f32(dur); out.append(1 if loop else 0); out.i32(frames); out.i32(len(tracks) // 10)
            for kind, x in tracks:
                out.append(kind); out.f32(x) if kind == 0 else out.i32(x)
    return bytes(out)

def mesh(pools, name, m, color, tex=None):
    flat = lambda k: [c for t in m[k] for c in t]
    return (name, tex, color, [pools.add("f", flat("v"), 3), pools.add("f", flat("n"), 3), pools.add("f", flat("uv"), 2),
                               pools.add("f", flat("bw"), 4), pools.add("i", flat("bi"), 4), pools.add("i", m["tri"], 3)])

# ---- staff tracks for StaffCombo: grip point G and unit axis u toward the striking end, keyed over t in 0..1 ----
def staff_meta(name, frames, top, keys):
    out = {"name": name, "staff": "Staff2", "frames": frames, "duration": round((frames - 1) / 30, 4), "enma": False,
           "A": [], "B": [], "RH": [], "LH": []}
    for f in range(frames):
        t = f / (frames - 1)
        k = max(i for i in range(len(keys) - 1) if keys[i][0] <= t) if t < 1 else len(keys) - 2
        (t0, g0, u0), (t1, g1, u1) = keys[k], keys[k + 1]
        w = (t - t0) / (t1 - t0)
        g = [a + (b - a) * w for a, b in zip(g0, g1)]
        u = [a + (b - a) * w for a, b in zip(u0, u1)]; L = math.sqrt(sum(x * x for x in u)); u = [x / L for x in u]
        strike, butt = [g[i] + u[i] * 1.1 for i in range(3)], [g[i] - u[i] * .7 for i in range(3)]
        for key, p in (("A", butt if top else strike), ("B", strike if top else butt),
                       ("RH", [g[i] - u[i] * .12 for i in range(3)]), ("LH", [g[i] + u[i] * .12 for i in range(3)])):
            out[key] += [round(x, 4) for x in p]
    return out

STAFF = [  # (clip, frames = StaffCombo endF + 1, striking end is B?, keys)
    ("cmb05", 21, False, [(0, (.12, 1.25, .3), (.6, .7, .4)), (.5, (0, 1.15, .4), (0, .1, 1)), (1, (-.1, 1.0, .4), (-.6, -.45, .65))]),
    ("cmb10", 31, True, [(0, (.05, 1.1, .35), (.95, .05, .3)), (.5, (0, 1.1, .4), (0, .05, 1)), (1, (-.05, 1.1, .35), (-.95, .05, .3))]),
    ("cmb17", 31, True, [(0, (.1, 1.15, .1), (0, .1, 1)), (.25, (.1, 1.15, 0), (0, .1, 1)), (.55, (.05, 1.2, .65), (0, .05, 1)), (1, (.08, 1.15, .35), (0, .1, 1))]),
    ("cma04", 31, False, [(0, (0, 1.5, .1), (0, .95, -.3)), (.5, (0, 1.4, .3), (0, .5, .85)), (1, (0, .9, .5), (0, -.6, .8))])]

def main():
    pools, models = Pools(), []
    bb, bidx, bworld = bones(BATTLE, "1hkg00t0 ")
    eb, eidx, eworld = bones(ENMA, "1enm00t0 ")
    hkg_body, hkg_kami = body(bworld, bidx, 1.0), kami(bworld, bidx)
    enm_body = body(eworld, eidx, ENMA_S, [("tail", "tail1", .05), ("tail1", "tail2", .045), ("tail2", "tail3", .04), ("tail3", "tail4", .035)])
    make = lambda rb, idx, table: [(n, span / 30, lp, 3 if lp else 2, clip_tracks(pools, rb, idx, lp, mv)) for n, span, lp, mv in table]
    prop_bone = lambda n: [(n, -1, (0, 0, 0))]
    models.append(("Battle", (bb, [mesh(pools, "hkg_body", hkg_body, (.55, .45, .3, 1)), mesh(pools, "hkg_kami_1", hkg_kami, (.2, .2, .25, 1))],
                              make(bb, bidx, BATTLE_CLIPS))))
    models.append(("Reanim", (bb, [mesh(pools, "rnm_body", hkg_body, (.62, .6, .58, 1)), mesh(pools, "rnm_kami_1", hkg_kami, (.3, .28, .3, 1))], [])))
    models.append(("Enma", (eb, [mesh(pools, "enm_body", enm_body, (.45, .35, .25, 1))], make(eb, eidx, ENMA_CLIPS))))
    models.append(("Staff2", (prop_bone("staff2_root"), [mesh(pools, "staff2", box((-.025, 0, -.025), (.025, 1.8, .025)), (.9, .75, .35, 1))], [])))
    models.append(("Wall", (prop_bone("wall_root"), [mesh(pools, "wall_slab", box((-2.8, 0, -.55), (2.8, 4.7, .55)), (.62, .45, .26, 1))], [])))
    models.append(("Fuma", (prop_bone("fuma_root"), [mesh(pools, "fuma_star", star(), (.7, .72, .75, 1))], [])))
    with open(os.path.join(HERE, "HiruzenModels.bin"), "wb") as f: f.write(pack(pools, models))
    clips = ",\n".join(json.dumps(staff_meta(*s), separators=(",", ":")) for s in STAFF)   # one ClipMeta per line
    with open(os.path.join(HERE, "HiruzenClips.json"), "w") as f: f.write('{"scale":1,"clips":[\n' + clips + "\n]}\n")

if __name__ == "__main__":
    main()
