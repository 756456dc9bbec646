"""Stand-in for the launcher's setup worker, a separate program that is not part of this
repository. It does the same jobs on plain files to the contract in WORKER.md: it sets up a game
image, reads and saves the settings, plays a pretend game session and stages launcher updates from
a local folder that stands for the release page. Every line it prints is one JSON object."""
import argparse
import hashlib
import json
import os
import shutil
import subprocess
import sys
import time
import zipfile
import zlib

ROOT = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))
SETTINGS = os.path.join(ROOT, "settings.json")
LOGS = os.path.join(ROOT, "GameData", "logs")
CHUNK = 1 << 20
XBOX = b"MICROSOFT*XBOX*MEDIA"
SPANISH_PS2 = b"SLES_539.91"


class Failure(Exception):
    """Ends the action with its text as the message and exit code 1."""


class Cancelled(Failure):
    def __init__(self):
        super().__init__("Cancelled. Nothing was changed.")


def say(**row):
    print(json.dumps(row), flush=True)


def load():
    settings = {"data": os.path.join(ROOT, "GameData"), "source": None, "iso": None,
                "language": 0, "diagnostic_logging": False, "skip_startup": False}
    try:
        with open(SETTINGS) as f:
            settings.update(json.load(f))
    except (OSError, ValueError):
        pass
    return settings


def save(settings):
    with open(SETTINGS, "w") as f:
        json.dump(settings, f, indent=1)


def manifest(data):
    try:
        with open(os.path.join(data, "manifest.json")) as f:
            return json.load(f)
    except (OSError, ValueError):
        return None


def image_of(settings):
    """The image the set-up source plays from, or None when nothing is set up."""
    found = manifest(settings["data"])
    if not settings["source"] or not found:
        return None
    return os.path.join(settings["data"], found["image"])


def ready(settings):
    image = image_of(settings)
    return bool(image) and os.path.isfile(image)


def blocks(path, cancel):
    """Reads a file in chunks, printing the percent done and stopping when cancel appears."""
    size, done, shown = os.path.getsize(path) or 1, 0, -1
    with open(path, "rb") as f:
        while True:
            if cancel and os.path.exists(cancel):
                raise Cancelled()
            block = f.read(CHUNK)
            if not block:
                return
            done += len(block)
            yield block
            if done * 100 // size != shown:
                shown = done * 100 // size
                say(percent=shown)


def hashed(path, cancel, out):
    """Hashes a file in chunks while writing it to out; returns its size and sha256."""
    digest, size = hashlib.sha256(), 0
    for block in blocks(path, cancel):
        digest.update(block)
        size += len(block)
        out.write(block)
    return size, digest.hexdigest()


def check_xbox(path):
    try:
        with open(path, "rb") as f:
            for base in (0, 0x18300000):
                f.seek(base + 0x10000)
                if f.read(len(XBOX)) == XBOX:
                    return
    except OSError as e:
        raise Failure("Could not read %s: %s" % (path, e.strerror))
    raise Failure("%s is not an Xbox disc image. Choose your Xbox ISO or XISO."
                  % os.path.basename(path))


def setup(settings, iso, cancel, copy):
    """use-iso (copy False) and import (copy True): checks, hashes and records the image."""
    iso = os.path.abspath(iso)
    check_xbox(iso)
    data = settings["data"]
    created = not os.path.isdir(data)
    partial = os.path.join(data, "game.iso.part")
    try:
        os.makedirs(data, exist_ok=True)
        with open(partial if copy else os.devnull, "wb") as out:
            size, sha256 = hashed(iso, cancel, out)
    except BaseException:
        if copy and os.path.exists(partial):
            os.remove(partial)
        if created:
            shutil.rmtree(data, ignore_errors=True)
        raise
    if copy:
        os.replace(partial, os.path.join(data, "game.iso"))
    os.makedirs(os.path.join(data, "xbe-runtime", "hdd"), exist_ok=True)
    os.makedirs(LOGS, exist_ok=True)
    with open(os.path.join(data, "manifest.json"), "w") as f:
        json.dump({"source": "installed" if copy else "iso",
                   "image": "game.iso" if copy else iso,
                   "size": size, "sha256": sha256}, f, indent=1)
    settings.update(source="installed" if copy else "iso", iso=iso)
    save(settings)
    say(percent=100, message="Game imported. The ISO is no longer needed." if copy
        else "Your ISO is connected. Keep it in place.")


def status(args, settings):
    image = image_of(settings)
    is_ready = bool(image) and os.path.isfile(image)
    row = {"ready": is_ready, "data": settings["data"], "source_mode": settings["source"] or "",
           "diagnostic_logging": settings["diagnostic_logging"],
           "skip_startup": settings["skip_startup"]}
    if image and not is_ready and settings["source"] == "iso":
        row["message"] = "Your ISO is missing: %s. Put it back or use Select Game." % image
    say(**row)
    return 0 if is_ready and os.environ.get("LAUNCH_DIRECTLY") == "1" else 2


def language(args, settings):
    say(language=settings["language"], spanish_available=ready(settings))


def use_iso(args, settings):
    setup(settings, args.iso, args.cancel, False)


def import_iso(args, settings):
    setup(settings, args.iso, args.cancel, True)


def auto_setup(args, settings):
    assets = os.path.join(ROOT, "assets")
    found = sorted(os.path.join(assets, name) for name in
                   (os.listdir(assets) if os.path.isdir(assets) else [])
                   if name.lower().endswith((".iso", ".xiso")))
    if not found:
        say(message="No ISO in the assets folder. Use Select Game to choose your game.")
    elif len(found) > 1:
        raise Failure("The assets folder holds %d disc images. Leave only one there."
                      % len(found))
    else:
        setup(settings, found[0], args.cancel, False)


def use_installation(args, settings):
    folder = os.path.abspath(args.installation)
    for data in (folder, os.path.join(folder, "GameData")):
        found = manifest(data)
        if found:
            break
    else:
        raise Failure("No installation was found in %s. Choose the previous launcher folder "
                      "or its GameData folder." % folder)
    settings.update(data=data, source=found["source"],
                    iso=found["image"] if found["source"] == "iso" else None)
    save(settings)
    say(message="Using the installation in %s. Its saves stay there." % data)


def verify(args, settings):
    image = image_of(settings)
    if not image:
        raise Failure("Nothing is set up yet. Use Select Game.")
    if not os.path.isfile(image):
        raise Failure("%s is missing. Use Select Game / Repair." % image)
    with open(os.devnull, "wb") as out:
        size, sha256 = hashed(image, args.cancel, out)
    found = manifest(settings["data"])
    if size != found["size"] or sha256 != found["sha256"]:
        raise Failure("%s has changed since setup. Use Select Game / Repair." % image)
    say(percent=100, message="All game files are intact.")


def textures(args, settings):
    bad = "%s is not an HD texture pack. Choose the texture ZIP." % os.path.basename(args.pack)
    try:
        pack = zipfile.ZipFile(args.pack)
    except (OSError, zipfile.BadZipFile):
        raise Failure(bad)
    with pack:
        members = [member for member in pack.infolist() if not member.is_dir()]
        if not members:
            raise Failure(bad)
        written = []
        try:
            for number, member in enumerate(members, 1):
                if args.cancel and os.path.exists(args.cancel):
                    raise Cancelled()
                written.append(pack.extract(member, os.path.join(settings["data"], "textures")))
                say(percent=number * 100 // len(members))
        except BaseException as e:
            for path in written:
                os.remove(path)
            if isinstance(e, (zipfile.BadZipFile, zlib.error, EOFError)):
                raise Failure(bad)
            raise
    say(percent=100, message="HD textures installed: %d files." % len(members))


def voices(args, settings):
    found, tail = False, b""
    try:
        for block in blocks(args.iso, args.cancel):
            found = found or SPANISH_PS2 in tail + block
            tail = block[-len(SPANISH_PS2):]
    except OSError as e:
        raise Failure("Could not read %s: %s" % (args.iso, e.strerror))
    if not found:
        raise Failure("%s is not the European PS2 disc (SLES-53991). Choose that ISO."
                      % os.path.basename(args.iso))
    settings.update(voices=os.path.abspath(args.iso), language=4)
    save(settings)
    say(percent=100, message="Spanish voices imported. Español is selected.")


def toggle(settings, key, value, name):
    settings[key] = value == "on"
    save(settings)
    say(message="%s is now %s." % (name, value.upper()))


def diagnostics(args, settings):
    toggle(settings, "diagnostic_logging", args.logging, "Diagnostic logging")


def startup(args, settings):
    toggle(settings, "skip_startup", args.skip_startup, "Skip startup")


def launch(args, settings):
    """Stands in for the game session: writes what the session was started with, then ends."""
    if not ready(settings):
        raise Failure("Select Game first.")
    if args.language is not None:
        settings["language"] = args.language
        save(settings)
    runtime = os.path.join(settings["data"], "xbe-runtime")
    os.makedirs(runtime, exist_ok=True)
    with open(os.path.join(runtime, "config.json"), "w") as f:
        json.dump({"language": settings["language"],
                   "skip_startup": settings["skip_startup"]}, f)
    if settings["diagnostic_logging"]:
        os.makedirs(LOGS, exist_ok=True)
        with open(os.path.join(LOGS, "session.log"), "a") as f:
            f.write("%s session language=%d skip_startup=%s\n" % (
                time.strftime("%Y-%m-%d %H:%M:%S"), settings["language"],
                settings["skip_startup"]))
    say(message="The game session has ended.")


def version(text):
    return tuple(int(part) for part in text.strip().split("."))


def release():
    """The release page's latest entry, read from the folder LAUNCHER_RELEASES names."""
    folder = os.environ.get("LAUNCHER_RELEASES", "")
    try:
        with open(os.path.join(folder, "latest.json")) as f:
            latest = json.load(f)
        with open(os.path.join(ROOT, "tools", "version.txt")) as f:
            installed = f.read().strip()
        version(latest["version"]), version(installed)
        return folder, latest, installed
    except (OSError, ValueError, KeyError, TypeError, AttributeError):
        raise Failure("Could not reach the release page. You can keep playing.")


def check_updates(args, settings):
    folder, latest, installed = release()
    if version(latest["version"]) > version(installed):
        say(status="available", latest_version=latest["version"],
            message="Version %s is available." % latest["version"])
    else:
        say(status="current", latest_version=latest["version"],
            message="Version %s is current." % installed)


def update(args, settings):
    folder, latest, installed = release()
    download, staged = os.path.join(ROOT, "update.zip"), os.path.join(ROOT, "update")
    try:
        with open(download, "wb") as out:
            sha256 = hashed(os.path.join(folder, str(latest.get("file"))), args.cancel, out)[1]
        if sha256 != str(latest.get("sha256")).lower():
            raise Failure("The download of version %s failed its checksum. Nothing was changed."
                          % latest["version"])
        with zipfile.ZipFile(download) as pack:
            pack.extractall(staged)
    except BaseException as e:
        shutil.rmtree(staged, ignore_errors=True)
        if isinstance(e, (OSError, zipfile.BadZipFile, zlib.error, EOFError)):
            raise Failure("The update could not be downloaded. Nothing was changed.")
        raise
    finally:
        if os.path.exists(download):
            os.remove(download)
    say(event="release_ready", version=latest["version"],
        message="Version %s is ready. The launcher restarts to finish." % latest["version"])
    subprocess.Popen([sys.executable, "-B", os.path.abspath(__file__), "apply-update",
                      "--launcher-pid", str(args.launcher_pid)], cwd=ROOT,
                     stdin=subprocess.DEVNULL, stdout=subprocess.DEVNULL,
                     stderr=subprocess.DEVNULL, start_new_session=True)


def alive(pid):
    try:
        with open("/proc/%d/stat" % pid) as f:
            return f.read().rsplit(")", 1)[1].split()[0] != "Z"
    except OSError:
        return False


def apply_update(args, settings):
    # The launcher may have started this with its own pipes; they are let go at once.
    null = os.open(os.devnull, os.O_RDWR)
    for fd in (0, 1, 2):
        os.dup2(null, fd)
    while alive(args.launcher_pid):
        time.sleep(0.2)
    staged = os.path.join(ROOT, "update")
    shutil.copytree(staged, ROOT, dirs_exist_ok=True)
    shutil.rmtree(staged)
    subprocess.Popen(["mono", os.path.join(ROOT, "BurnerLauncher.exe")], cwd=ROOT,
                     start_new_session=True)


ACTIONS = {"status": status, "language": language, "use-iso": use_iso, "import": import_iso,
           "auto-setup": auto_setup, "use-installation": use_installation, "verify": verify,
           "textures": textures, "voices": voices, "diagnostics": diagnostics,
           "startup": startup, "launch": launch, "check-updates": check_updates,
           "update": update, "apply-update": apply_update}


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("action", choices=sorted(ACTIONS))
    for option in ("--cancel", "--iso", "--installation", "--pack"):
        parser.add_argument(option)
    parser.add_argument("--logging", choices=("on", "off"))
    parser.add_argument("--skip-startup", choices=("on", "off"))
    parser.add_argument("--language", type=int, choices=range(5))
    parser.add_argument("--launcher-pid", type=int)
    args = parser.parse_args()
    try:
        return ACTIONS[args.action](args, load()) or 0
    except Failure as e:
        say(message=str(e))
        return 1


if __name__ == "__main__":
    sys.exit(main())
