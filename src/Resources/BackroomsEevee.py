# Renders the Backrooms gallery that SlideshowBlender exported: scene.json (size, rate, materials, meshes, spot aims)
# and frames.jsonl (one camera and lighting state a frame). Run by Blender in the export's folder:
#   blender --background --factory-startup --disable-autoexec --python-exit-code 1 --python BackroomsEevee.py
# Without BROWSERPP_BLENDER_CHUNK the whole video goes to backdrop.mkv. With it, the video is rendered in segments
# of that many frames in render/, which this PC and render agents share through claim files:
#   troncon-NNNNN.pris (claimed), .fini (done), .offert (handed to an agent), "arret" (stop), "fin" (agent's end).
# BROWSERPP_BLENDER_CLAIM is "start" (take any free segment) or "offer" (take only the offered ones).
# Each segment is written as render/NNNNN.mkv; "Browser++ segment N" is printed when one starts.
# Lights are numbered as the export numbers them: ceiling lamp k is k + 1, the spot of artwork k is -k - 1, 0 is none.
# As in the gallery, the room's ambient (the world light) is its exposure, 100 + brightness * (99 dimmed, else 155) / 9
# out of 255 (brightness 0 is the darkest), times the floor's ambient.
import bpy, glob, json, math, os, sys, time
from mathutils import Matrix, Vector

HERE = os.getcwd()
scene_data = json.load(open(os.path.join(HERE, "scene.json"), encoding="utf-8"))
frames = [json.loads(line) for line in open(os.path.join(HERE, "frames.jsonl"), encoding="utf-8") if line.strip()]

bpy.ops.wm.read_factory_settings(use_empty=True)
scene = bpy.context.scene
render = scene.render
render.resolution_x, render.resolution_y, render.resolution_percentage = scene_data["width"], scene_data["height"], 100
fps = float(scene_data["fps"])
render.fps = int(round(fps))
render.fps_base = render.fps / fps
count = int(scene_data["frameCount"])
quality = int(scene_data.get("quality", 0))


def set_engine():
    if quality >= 2:
        render.engine = "CYCLES"
        scene.cycles.samples = 64
        scene.cycles.use_denoising = True
        try:
            prefs = bpy.context.preferences.addons["cycles"].preferences
            for kind in ("OPTIX", "CUDA", "HIP", "ONEAPI", "METAL"):
                try:
                    prefs.compute_device_type = kind
                    prefs.get_devices()
                    if any(d.type == kind for d in prefs.devices):
                        for d in prefs.devices:
                            d.use = True
                        scene.cycles.device = "GPU"
                        break
                except Exception:
                    pass
        except Exception:
            pass
        return
    for name in ("BLENDER_EEVEE_NEXT", "BLENDER_EEVEE"):
        try:
            render.engine = name
            break
        except TypeError:
            pass
    if quality == 1:
        for attribute in ("use_raytracing", "use_gtao", "use_ssr"):
            if hasattr(scene.eevee, attribute):
                setattr(scene.eevee, attribute, True)


set_engine()
if scene_data.get("motionBlur", 0) > 0:
    render.use_motion_blur = True
    render.motion_blur_shutter = float(scene_data["motionBlur"])

world = bpy.data.worlds.new("Ambient")
world.use_nodes = True
background = world.node_tree.nodes["Background"]
background.inputs[0].default_value = (1, 1, 1, 1)
scene.world = world
dim = bool(scene_data["dim"])
advanced_spots = bool(scene_data["advancedSpots"])
LAMP_POWER, SPOT_POWER, ADVANCED_SPOT_POWER = 60.0, 20.0, 30.0
held = {}


def key(name, owner, path, value, number):
    """Sets owner's path to value from frame number on: a key where the value changes, and a key of the previous
    value on the frame before, so that nothing is interpolated between two states."""
    last = held.get(name)
    if last is not None and last == value:
        return
    if last is not None and number > 1:
        setattr(owner, path, last)
        owner.keyframe_insert(path, frame=number - 1)
    setattr(owner, path, value)
    owner.keyframe_insert(path, frame=number)
    held[name] = value


def make_material(index, data):
    material = bpy.data.materials.new("m%d" % index)
    material.use_nodes = True
    nodes, links = material.node_tree.nodes, material.node_tree.links
    nodes.clear()
    output = nodes.new("ShaderNodeOutputMaterial")
    if data.get("emit"):
        shader = nodes.new("ShaderNodeEmission")
        color_input = shader.inputs["Color"]
    else:
        shader = nodes.new("ShaderNodeBsdfPrincipled")
        color_input = shader.inputs["Base Color"]
        shader.inputs["Roughness"].default_value = 0.8
    links.new(shader.outputs[0], output.inputs["Surface"])
    if data.get("role") in ("marble", "cream-marble") and not data.get("emit"):
        shader.inputs["Roughness"].default_value = 0.3
    if data.get("image"):
        texture = nodes.new("ShaderNodeTexImage")
        texture.image = bpy.data.images.load(os.path.join(HERE, data["image"]))
        links.new(texture.outputs["Color"], color_input)
        if data.get("alpha") and "Alpha" in shader.inputs:
            links.new(texture.outputs["Alpha"], shader.inputs["Alpha"])
        if data.get("normal") and not data.get("emit"):
            normal_texture = nodes.new("ShaderNodeTexImage")
            normal_texture.image = bpy.data.images.load(os.path.join(HERE, data["normal"]))
            normal_texture.image.colorspace_settings.name = "Non-Color"
            normal_map = nodes.new("ShaderNodeNormalMap")
            links.new(normal_texture.outputs["Color"], normal_map.inputs["Color"])
            links.new(normal_map.outputs["Normal"], shader.inputs["Normal"])
    elif data.get("color"):
        r, g, b = data["color"]
        color_input.default_value = (r, g, b, 1)
    opacity = float(data.get("opacity", 1))
    if (data.get("alpha") or opacity < 1) and "Alpha" in shader.inputs:
        if opacity < 1 and not data.get("alpha"):
            shader.inputs["Alpha"].default_value = opacity
        if hasattr(material, "blend_method"):
            material.blend_method = "BLEND"
    return material


materials = [make_material(i, m) for i, m in enumerate(scene_data["materials"])]
# Each light number: its Blender light (a lamp's area light, an artwork's spot) and the emission strengths of its
# glowing surfaces, each with a material of its own so that it switches alone.
lights = {}
light_materials = {}
lamp_bounds = {}


def light_entry(number):
    return lights.setdefault(number, {"light": None, "power": 0.0, "glows": []})


for index, mesh_data in enumerate(scene_data["meshes"]):
    mesh = bpy.data.meshes.new("mesh%d" % index)
    t = mesh_data["triangles"]
    mesh.from_pydata([tuple(v) for v in mesh_data["vertices"]], [], [tuple(t[i:i + 3]) for i in range(0, len(t) - 2, 3)])
    if mesh_data.get("uv"):
        layer = mesh.uv_layers.new()
        for loop in mesh.loops:
            layer.data[loop.index].uv = mesh_data["uv"][loop.vertex_index]
    material_index = mesh_data["material"]
    material = materials[material_index]
    light = int(mesh_data["light"])
    if light != 0:
        entry = light_entry(light)
        if scene_data["materials"][material_index].get("emit"):
            if (light, material_index) not in light_materials:
                light_materials[light, material_index] = material.copy()
                entry["glows"].append(light_materials[light, material_index].node_tree.nodes["Emission"].inputs["Strength"])
            material = light_materials[light, material_index]
        if light > 0:
            lamp_bounds.setdefault(light, []).extend(mesh_data["vertices"])
    mesh.materials.append(material)
    obj = bpy.data.objects.new("object%d" % index, mesh)
    if scene_data["materials"][material_index].get("role") == "painted-shadow" and hasattr(obj, "visible_shadow"):
        obj.visible_shadow = False
    scene.collection.objects.link(obj)


def add_light(number, kind, location, power, color):
    data = bpy.data.lights.new("light%d" % number, kind)
    data.color = color
    obj = bpy.data.objects.new("light%d" % number, data)
    obj.location = location
    scene.collection.objects.link(obj)
    entry = light_entry(number)
    entry["light"], entry["power"] = data, power
    return data, obj


# A ceiling lamp lights the room downwards from under its panel, an area light of the panel's size.
for number, points in lamp_bounds.items():
    xs, ys, zs = [p[0] for p in points], [p[1] for p in points], [p[2] for p in points]
    data, _ = add_light(number, "AREA", ((min(xs) + max(xs)) / 2, (min(ys) + max(ys)) / 2, min(zs) - 0.01),
                        LAMP_POWER, (1.0, 0.99, 0.89))
    data.shape = "RECTANGLE"
    data.size, data.size_y = max(0.05, max(xs) - min(xs)), max(0.05, max(ys) - min(ys))

# An artwork's spot shines from its lamp at its target: an advanced spot fits the picture (radius, its half diagonal)
# and warms it; otherwise its wider light falls mostly on the wall. Only artworks whose spot fixture was exported
# have one.
for aim in scene_data["spotAims"]:
    number = int(aim["light"])
    if number not in lights:
        continue
    lamp, target = Vector(aim["lamp"]), Vector(aim["target"])
    direction = target - lamp
    reach = max(0.1, direction.length)
    radius = float(aim["radius"]) * (1.0 if advanced_spots else 2.5)
    data, obj = add_light(number, "SPOT", lamp, ADVANCED_SPOT_POWER if advanced_spots else SPOT_POWER,
                          (1.0, 0.91, 0.76) if advanced_spots else (1.0, 0.96, 0.88))
    data.spot_size = min(math.radians(170), 2 * math.atan(radius / reach))
    data.spot_blend = 0.15 if advanced_spots else 0.8
    obj.rotation_mode = "QUATERNION"
    obj.rotation_quaternion = direction.to_track_quat("-Z", "Y")

# The mystery shadow: one quad a shadow shape, placed each frame on the corners the frame gives (top rear, top front,
# bottom front, bottom rear) and hidden on the frames without it.
shadows = {}


def shadow_object(material_index):
    if material_index not in shadows:
        mesh = bpy.data.meshes.new("shadow%d" % material_index)
        mesh.from_pydata([(0, 1, 0), (1, 1, 0), (1, 0, 0), (0, 0, 0)], [], [(0, 1, 2, 3)])
        layer = mesh.uv_layers.new()
        for loop in mesh.loops:
            layer.data[loop.index].uv = ((0, 1), (1, 1), (1, 0), (0, 0))[loop.vertex_index]
        mesh.materials.append(materials[material_index])
        obj = bpy.data.objects.new("shadow%d" % material_index, mesh)
        obj.rotation_mode = "QUATERNION"
        if hasattr(obj, "visible_shadow"):
            obj.visible_shadow = False
        scene.collection.objects.link(obj)
        shadows[material_index] = obj
    return shadows[material_index]


for shadow in [frame["shadow"] for frame in frames[:count] if frame["shadow"]]:
    shadow_object(shadow["material"])

camera_data = bpy.data.cameras.new("Camera")
camera_data.sensor_fit = "HORIZONTAL"
camera_data.clip_start = 0.01
camera = bpy.data.objects.new("Camera", camera_data)
camera.rotation_mode = "QUATERNION"
scene.collection.objects.link(camera)
scene.camera = camera
focus_strength = float(scene_data.get("focusStrength", 0))
if focus_strength > 0:
    camera_data.dof.use_dof = True
    camera_data.dof.aperture_fstop = max(0.5, 8.0 / focus_strength)

# One key a frame: position, orientation (the look direction is the camera's -Z, up its +Y), field of view; the
# lights, the ambient and the shadow are keyed where they change.
for number, frame in enumerate(frames[:count], start=1):
    look = Vector(frame["look"]).normalized()
    up = Vector(frame["up"]).normalized()
    right = look.cross(up).normalized()
    true_up = right.cross(look).normalized()
    rotation = Matrix((right, true_up, -look)).transposed().to_quaternion()
    camera.location = Vector(frame["position"])
    camera.rotation_quaternion = rotation
    camera.keyframe_insert("location", frame=number)
    camera.keyframe_insert("rotation_quaternion", frame=number)
    camera_data.angle = math.radians(float(frame.get("fov", 60)))
    camera_data.keyframe_insert("lens", frame=number)
    if focus_strength > 0 and frame.get("focus"):
        camera_data.dof.focus_distance = max(0.1, float(frame["focus"]))
        camera_data.dof.keyframe_insert("focus_distance", frame=number)
    exposure = 100 + float(frame["brightness"]) * (99 if dim else 155) / 9.0
    key("ambient", background.inputs[1], "default_value", round(exposure / 255.0 * float(frame["ambient"]), 4), number)
    # A light is off while it is dark (a floor not reached yet) or out (the flicker's lamp or spot).
    off = set(frame["dark"]) | {int(frame["ceiling"]), int(frame["spot"])}
    for light, entry in lights.items():
        on = light not in off
        if entry["light"] is not None:
            key("power%d" % light, entry["light"], "energy", entry["power"] if on else 0.0, number)
        for glow, strength in enumerate(entry["glows"]):
            key("glow%d.%d" % (light, glow), strength, "default_value", 1.0 if on else 0.0, number)
    shadow = frame["shadow"]
    for material_index, obj in shadows.items():
        shown = shadow is not None and shadow["material"] == material_index
        key("shadow%d" % material_index, obj, "hide_render", not shown, number)
        if shown:
            top_rear, top_front, bottom_front, bottom_rear = [Vector(v) for v in shadow["vertices"]]
            along, rise = bottom_front - bottom_rear, top_rear - bottom_rear
            normal = along.cross(rise).normalized()
            obj.matrix_world = Matrix((
                (along.x, rise.x, normal.x, bottom_rear.x), (along.y, rise.y, normal.y, bottom_rear.y),
                (along.z, rise.z, normal.z, bottom_rear.z), (0, 0, 0, 1)))
            for path in ("location", "rotation_quaternion", "scale"):
                obj.keyframe_insert(path, frame=number)

render.image_settings.file_format = "FFMPEG"
render.ffmpeg.format = "MATROSKA"
render.ffmpeg.codec = "H264"
render.ffmpeg.constant_rate_factor = "HIGH"


def render_range(first, last, prefix):
    """Renders frames first..last (1-based) to prefix + frame range + .mkv and returns that file."""
    for old in glob.glob(prefix + "*.mkv"):
        os.remove(old)
    scene.frame_start, scene.frame_end = first, last
    render.filepath = prefix
    bpy.ops.render.render(animation=True)
    made = sorted(glob.glob(prefix + "*.mkv"), key=os.path.getmtime)
    if not made:
        raise RuntimeError("Blender wrote no video for frames %d-%d" % (first, last))
    return made[-1]


chunk = int(os.environ.get("BROWSERPP_BLENDER_CHUNK", "0") or 0)
if chunk <= 0:
    os.replace(render_range(1, count, os.path.join(HERE, "backdrop-")), os.path.join(HERE, "backdrop.mkv"))
    sys.exit(0)

folder = os.path.join(HERE, "render")
os.makedirs(folder, exist_ok=True)
offered_only = os.environ.get("BROWSERPP_BLENDER_CLAIM") == "offer"
segments = (count + chunk - 1) // chunk


def name(segment, extension):
    return os.path.join(folder, "troncon-%05d%s" % (segment, extension))


def claim(segment):
    try:
        with open(name(segment, ".pris"), "x"):
            return True
    except OSError:
        return False


while not os.path.exists(os.path.join(folder, "arret")):
    taken = None
    for segment in range(segments):
        if os.path.exists(name(segment, ".fini")) or (offered_only and not os.path.exists(name(segment, ".offert"))):
            continue
        if claim(segment):
            taken = segment
            break
    if taken is None:
        if not offered_only or os.path.exists(os.path.join(folder, "fin")):
            break
        time.sleep(0.4)
        continue
    print("Browser++ segment %d" % taken, flush=True)
    first = taken * chunk + 1
    last = min(count, (taken + 1) * chunk)
    made = render_range(first, last, os.path.join(folder, "part-%05d-" % taken))
    os.replace(made, os.path.join(folder, "%05d.mkv" % taken))
    open(name(taken, ".fini"), "w").close()
sys.exit(0)
