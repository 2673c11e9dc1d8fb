#!/usr/bin/env python3
"""Writes a sample plug-in folder for the example: .sbgcos bundles in the README's zip format
(a hat, face glasses, a face feature, clothing, shoes, a costume and one broken bundle) and the config file."""
import json, os, struct, sys, zipfile, zlib

out = sys.argv[1] if len(sys.argv) > 1 else "sample-plugins"
os.makedirs(out, exist_ok=True)

def png(w, h, rgba):
    chunk = lambda t, d: struct.pack(">I", len(d)) + t + d + struct.pack(">I", zlib.crc32(t + d) & 0xffffffff)
    raw = b"".join(b"\0" + bytes(rgba) * w for _ in range(h))
    return b"\x89PNG\r\n\x1a\n" + chunk(b"IHDR", struct.pack(">IIBBBBB", w, h, 8, 6, 0, 0, 0)) + chunk(b"IDAT", zlib.compress(raw)) + chunk(b"IEND", b"")

def bundle(name, files):
    with zipfile.ZipFile(os.path.join(out, name + ".sbgcos"), "w") as z:
        for path, data in files.items():
            z.writestr(path, data if isinstance(data, (bytes, str)) else json.dumps(data))

lit = {"shader": "Universal Render Pipeline/Lit", "colors": {"_BaseColor": [0.8, 0.2, 0.2, 1], "_EmissionColor": [0.5, 0.1, 0, 1]}}
quad = {"vertices": [-0.1, 0, 0, 0.1, 0, 0, 0, 0.2, 0], "uv": [0, 0, 1, 0, 0.5, 1], "triangles": [0, 1, 2]}

def skinned(bones, weights):
    mesh = dict(quad, boneWeights=weights)
    return {"name": "Clothes", "children": [
        {"name": "Root", "position": [0, 1, 0], "children": [{"name": b, "position": [0, 0.2 * (i + 1), 0]} for i, b in enumerate(bones[1:])]},
        {"name": "Mesh", "skinnedMeshRenderer": {"mesh": mesh, "materials": ["cloth.mat"], "bones": ["Root"] + ["Root/" + b for b in bones[1:]]}}]}

bundle("hat", {
    "cap.sbgcos.json": {"id": "sample.cap", "category": "hat", "displayName": "Sample Cap", "description": "A red cap",
                        "localizedNames": {"de": "Beispielmütze"}, "author": "Sample", "prefab": "cap.prefab",
                        "modelScale": 1.5, "modelOffset": [0, 0.1, 0], "materials": [{"material": "cap", "emissionStrength": 2}],
                        "variations": [{"tint": [1, 1, 1, 1]}, {"tint": [0.2, 0.4, 1, 1], "emissive": [1, 0.5, 0]}]},
    "cap.mat": lit,
    "cap.prefab": {"name": "Cap", "children": [{"name": "Brim", "meshRenderer": {"mesh": quad, "materials": ["cap.mat"]}}]}})
bundle("glasses", {
    "glasses.sbgcos.json": {"id": "sample.glasses", "category": "face", "prefab": "glasses.prefab"},
    "glasses.mat": lit, "glasses.prefab": {"name": "Glasses", "children": [{"name": "Lens", "meshRenderer": {"mesh": quad, "materials": ["glasses.mat"]}}]}})
bundle("eyes", {
    "eyes.sbgcos.json": {"id": "sample.eyes", "category": "eyes", "texture": "eyes.png", "mask": "eyes_mask.png", "faceFlags": 1, "icon": "eyes.png"},
    "eyes.png": png(8, 8, [20, 20, 20, 255]), "eyes_mask.png": png(8, 8, [255, 255, 255, 255])})
bundle("shirt", {
    "shirt.sbgcos.json": {"id": "sample.shirt", "category": "outfit", "cost": 250, "prefab": "shirt.prefab", "renderer": "Mesh",
                          "boneNames": ["Root", "Spine1", "Chest"]},
    "cloth.mat": lit, "shirt.prefab": skinned(["Root", "Spine1", "Chest"], [[0, 1], [1, 1], [2, 0.5, 1, 0.5]])})
bundle("shoes", {
    "shoes.sbgcos.json": {"id": "sample.shoes", "category": "shoes", "prefab": "shoes.prefab", "renderer": "Mesh",
                          "boneNames": ["Root", "L_Ankle", "R_Ankle"]},
    "cloth.mat": lit, "shoes.prefab": skinned(["Root", "L_Ankle", "R_Ankle"], [[1, 1], [2, 1], [0, 1]])})
bundle("broken", {"broken.sbgcos.json": "{ this is not json"})

# A humanoid costume: hips, spine, head, arms, legs and a jiggly tail.
chain = [("Hips", [0, 0.9, 0]), ("Spine", [0, 0.15, 0]), ("Chest", [0, 0.15, 0]), ("Neck", [0, 0.2, 0]), ("Head", [0, 0.1, 0])]
def node(parts, extra=None):
    name, pos = parts[0]
    n = {"name": name, "position": pos, "children": [node(parts[1:])] if len(parts) > 1 else []}
    n["children"] += extra or []
    return n
arm = lambda s, x: [(s + "UpperArm", [x, 0.1, 0]), (s + "LowerArm", [x, 0, 0]), (s + "Hand", [x, 0, 0])]
leg = lambda s, x: [(s + "UpperLeg", [x, -0.05, 0]), (s + "LowerLeg", [0, -0.4, 0]), (s + "Foot", [0, -0.4, 0])]
hips = node(chain[:3])
hips["children"][0]["children"][0]["children"] += [node(arm("Left", -0.2)), node(arm("Right", 0.2)), node(chain[3:])]
hips["children"] += [node(leg("Left", -0.1)), node(leg("Right", 0.1)), node([("Tail", [0, 0, -0.1]), ("TailTip", [0, 0, -0.1])])]
paths, names = {}, []
def walk(n, prefix):
    p = prefix + n["name"]; paths[n["name"]] = p
    for c in n["children"]: walk(c, p + "/")
walk(hips, "Armature/")
human = {k: paths[k] for k in ["Hips", "Spine", "Chest", "Neck", "Head"]}
for s in ["Left", "Right"]:
    for b in ["UpperArm", "LowerArm", "Hand", "UpperLeg", "LowerLeg", "Foot"]: human[s + b] = paths[s + b]
bundle("costume", {
    "robot.sbgcos.json": {"id": "sample.robot", "category": "full body", "prefab": "robot.prefab",
                          "costume": {"scaleMode": "Hips", "jiggleBones": [{"bone": "Tail", "stiffness": 0.3, "damping": 0.2, "includeChildren": True}],
                                      "skinColors": [{"index": 1, "buttonColor": [0.2, 0.8, 0.2], "swaps": [{"material": "robot", "color": [0.2, 0.8, 0.2]}]}],
                                      "hideUnusedSkinColors": True}},
    "robot.mat": lit,
    "robot.prefab": {"name": "Robot", "humanBones": human, "children": [{"name": "Armature", "children": [hips]},
                     {"name": "Body", "skinnedMeshRenderer": {"mesh": dict(quad, boneWeights=[[0, 1], [0, 1], [0, 1]]), "materials": ["robot.mat"], "bones": [paths["Hips"]]}}]}})

with open(os.path.join(out, "com.modauthor.sbgcosmetics.cfg"), "w") as f:
    f.write("[Shop]\nUseCredits = true\n\n[Costume]\nMenuTab = true\n\n[Developer]\nDumpGameData = true\nCostumeDebug = true\n")
print("sample plug-in folder written to " + out)
