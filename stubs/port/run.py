#!/usr/bin/env python3
"""Stand-in for the game port's run.py, which runs a console game's code on the PC.

It takes the launcher's environment (GameEnv) the way the port does and answers with the
lines RunWatch and SpeedCheck read; no game runs. It ends by itself after STUB_SECONDS
seconds (3 when unset) or when it is stopped.
"""
import hashlib
import json
import os
import random
import re
import struct
import sys
import time

HERE = os.path.dirname(os.path.abspath(__file__))
EXES = {"u1": "eboot.bin", "u2": "big2-ps4_Shipping.elf", "u3": "big3-ps4_Shipping.elf"}


def env(name, default=""):
    # An empty variable counts as unset, as it does for the launcher.
    return os.environ.get(name) or default


def say(text):
    print(text, flush=True)


def title_id(game):
    """TITLE_ID out of the game folder's param.sfo (PS4 SFO, little-endian)."""
    try:
        with open(os.path.join(game, "sce_sys", "param.sfo"), "rb") as f:
            d = f.read()
        keys, data, count = struct.unpack_from("<III", d, 8)
        for i in range(count):
            key_at, _, length, _, data_at = struct.unpack_from("<HHIII", d, 20 + 16 * i)
            if d[keys + key_at:d.index(b"\0", keys + key_at)] == b"TITLE_ID":
                return d[data + data_at:data + data_at + length].rstrip(b"\0").decode()
    except (OSError, ValueError, struct.error):
        pass
    return None


def trophy_list(game, g):
    """(npcommid, [(id, name)]) from the game's TRP (big-endian) and the TROP.SFM in it."""
    try:
        with open(os.path.join(game, "sce_sys", "trophy", f"trophy0{g - 1}.trp"), "rb") as f:
            d = f.read()
        count, size = struct.unpack_from(">II", d, 0x10)
        for i in range(count):
            name, at, length = struct.unpack_from(">32sQQ", d, 0x60 + i * size)
            if name.rstrip(b"\0") == b"TROP.SFM":
                sfm = d[at:at + length].decode("utf-8")
                comm = re.search(r"<npcommid>(.*?)</npcommid>", sfm).group(1)
                return comm, [(int(i), n) for i, n in re.findall(r'<trophy id="(\d+)"[^>]*ttype="[BSG]".*?<name>(.*?)</name>', sfm, re.S)]
    except (OSError, struct.error, AttributeError):
        pass
    return None, []


def unlock_trophy(game, g, user):
    """Records the first trophy not yet unlocked (the platinum comes of the others), one line
    "id seconds" as the port does."""
    comm, trophies = trophy_list(game, g)
    if not comm:
        return
    record = os.path.join(user, "trophies", comm + ".txt")
    try:
        with open(record, encoding="utf-8") as f:
            have = {int(line.split()[0]) for line in f if line.strip()}
    except OSError:
        have = set()
    for tid, name in trophies:
        if tid not in have:
            os.makedirs(os.path.dirname(record), exist_ok=True)
            with open(record, "a", encoding="utf-8") as f:
                f.write(f"{tid} {int(time.time())}\n")
            say(f"Trophy unlocked: {name}")
            return


def prepare(key, exe, cache, seconds):
    """The shader preparation: a scan when no index came with the port, then reading,
    compiling and saving the listed shaders; the marker tells the launcher it is done."""
    keys_file = env("BB_KEY_LIST")
    if not keys_file:
        say("Preparation: no shader list for this version of the game: nothing to prepare")
        return
    with open(keys_file, encoding="utf-8") as f:
        keys = [line.strip() for line in f if line.strip() and not line.startswith("#")]
    ship = env("BB_VARIANT_SHIP", os.path.join(HERE, "shaders", key + "_variants.txt"))
    steps, pause = 3, seconds / (4 * max(1, len(keys)))
    say("PREP 0 0 0 0|")
    if not env("BB_SHADER_LOCATIONS"):
        # No shipped index for this copy: the game files are scanned once and the index is
        # kept beside the shader lists under the executable's hash.
        with open(exe, "rb") as f:
            sha1 = hashlib.sha1(f.read()).hexdigest()
        total = 4096
        for done in range(0, total + 1, 1024):
            say(f"PREP {done * 100 // total} {done} {total} 5 {steps}|{os.path.basename(exe)}")
            time.sleep(pause)
        with open(os.path.join(os.path.dirname(ship), f"{key}_{sha1}_locations.txt"), "w", encoding="utf-8") as f:
            f.writelines(f"{k} {os.path.basename(exe)} {i * 256}\n" for i, k in enumerate(keys))
    for phase in (1, 2, 4):
        for i, k in enumerate(keys, 1):
            say(f"PREP {i * 100 // len(keys)} {i} {len(keys)} {phase} {steps}|{k}")
            time.sleep(pause)
    with open(ship, "w", encoding="utf-8") as f:
        f.writelines(f"{k} variant\n" for k in keys)
    os.makedirs(cache, exist_ok=True)
    open(os.path.join(cache, key + ".prepared"), "w").close()
    say("Preparation: every shader file saved")


def settings():
    """The settings the game reads from bbport.ini, as a benchmark report records them."""
    ini = env("BB_CONFIG", os.path.join(env("BB_DATA_DIR", HERE), "bbport.ini"))
    values = {}
    try:
        with open(ini, encoding="utf-8") as f:
            for line in f:
                if "=" in line and not line.lstrip().startswith("#"):
                    k, v = line.split("=", 1)
                    values[k.strip()] = v.strip()
    except OSError:
        pass
    # Unset keys take the game's defaults.
    return {"render_size": values.get("render_resolution", "1080"), "upscaler": values.get("upscaler", "fsr"),
            "frame_generation": "off", "fps_limit": values.get("fps_limit", "0"), "hdr": values.get("hdr", "0")}


def main():
    key = env("BB_EXE", "u1")
    game = env("BB_GAME_DIR")
    user = env("BB_USER_DIR") or os.path.join(env("BB_DATA_DIR", HERE), "user")
    # The cache stays in the port's own user folder whatever BB_USER_DIR says.
    cache = env("BB_GPU_CACHE_DIR") or os.path.join(env("BB_DATA_DIR", HERE), "user", "cache")
    seconds = float(env("STUB_SECONDS", "3"))
    exe = os.path.join(game, EXES.get(key, key))
    if key not in EXES or not game or not os.path.isfile(exe):
        say(f"STOP: the game's executable {EXES.get(key, key)} is not in {game or 'BB_GAME_DIR (not set)'}")
        return 1
    g = int(key[1])
    say(f"Game folder {game}, starting {key}")

    if env("BB_PREPARE_ONLY") == "1":
        prepare(key, exe, cache, seconds)
        return 0
    bench = env("BB_BENCHMARK") == "1"
    if bench and env("BB_KEY_LIST") and not os.path.exists(os.path.join(cache, key + ".prepared")):
        say("STOP: the benchmark needs this game's shaders prepared first")
        return 60

    say("Collection menu skipped" if env("BB_SKIP_COLLECTION_MENU") == "1" else "Collection menu: " + key + " chosen")
    tid = title_id(game)
    if tid:
        request = os.path.join(user, "savedata", "1", tid + ".backups", f"pending-load-u{g}.txt")
        if os.path.exists(request):
            # BB_START_CONTINUE takes the game past its menus straight into the request.
            with open(request, encoding="utf-8") as f:
                text = f.read().strip()
            say(("Loading at once: " if env("BB_START_CONTINUE") == "1" else "Load request: ") + text)
            os.remove(request)
    # The benchmark scene is the start of chapter 2 (task ids as launcher_tables numbers them).
    task = (g << 16) | (2 << 8) | 1 if bench else None
    if env("BB_START_CHECKPOINT") and not bench:
        task = int(env("BB_START_CHECKPOINT"), 16)
    if task is not None:
        say(f"Starting at checkpoint task {task:08x}" + ("" if bench else ", practice mode"))
    say("Entering original x86-64 code")
    unlock_trophy(game, g, user)

    frames = []
    end = time.monotonic() + seconds
    while not frames or time.monotonic() < end:
        time.sleep(0.5)
        fps = round(random.uniform(55, 62), 1)
        slow = round(1000 / fps * random.uniform(1.1, 1.8), 1)
        frames.append((fps, slow))
        say(f"Frame rate: {fps} FPS, slowest frame {slow} ms")

    if bench:
        now = time.strftime("%Y-%m-%dT%H:%M:%S")
        chosen = settings()
        fps = sorted(f for f, _ in frames)
        report = {
            "time": now, "result": "done", "game": {"number": g, "key": key},
            "scene": f"{key}-chapter2", "scene_name": f"{key}: chapter 2", "task_id": f"{task:08x}",
            "checkpoint": "chapter 2, checkpoint 1", "settings": chosen,
            "settings_key": "|".join(chosen[k] for k in sorted(chosen)),
            "avg_fps": round(sum(fps) / len(fps), 1), "low1_fps": fps[0], "low01_fps": fps[0],
            "worst_ms": max(s for _, s in frames), "frames_over_33ms": sum(1 for _, s in frames if s > 33.3),
            "frames_not_gameplay": 0, "shader_compiles": {"in_play": 0},
        }
        folder = os.path.join(user, "benchmarks")
        os.makedirs(folder, exist_ok=True)
        with open(os.path.join(folder, f"{now.replace(':', '')}-{key}.json"), "w", encoding="utf-8") as f:
            json.dump(report, f, indent=1)
        say(f"Benchmark done: {report['avg_fps']} FPS on average")
    return 0


if __name__ == "__main__":
    sys.exit(main())
