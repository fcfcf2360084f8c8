# Stand-in for a SCSI tape library (changer, LTO drives, LTFS cartridges), shared by the fake
# mtx, mt-st, ltfs and mkltfs commands in this folder. Not a command itself.
#
# A fake library is a folder (made by make-fake-library):
#   library.json                 changer state: "drives" (device, tape, slot, ejected) and "slots"
#                                (barcode or null; slot n is slots[n-1]); drive n is drives[n]
#   dev/changer, dev/nstN        the changer and drive "devices" (plain files). A drive's file holds
#                                the first block of the loaded cartridge, so `dd if=dev/nstN` tells
#                                an LTFS tape ("LTFS" label) from a blank one (nothing).
#   tapes/BARCODE/tape.json      formatted, serial, uuid, writeProtected
#   tapes/BARCODE/data/          the cartridge's LTFS volume; its root carries the user.ltfs.*
#                                xattrs an LTFS mount shows (volumeSerial, volumeUUID, media health)
#   tapes/BARCODE/work/          overlayfs work folder
#   empty/                       empty overlayfs lower layer
# The library is found from $FAKE_TAPE_LIBRARY, or else from the device path a command is given
# (ROOT/dev/...). `ltfs` mounts tapes/BARCODE/data with overlayfs at the mount point, listed in
# /proc/mounts with the source ltfs:DEVICE as real LTFS is, so the real `umount ltfs:DEVICE`
# releases it. Needs root (mount).
import fcntl
import json
import os
import sys
import uuid

HEALTH_ATTRIBUTES = (
    "ltfs.mediaStorageAlert",
    "ltfs.mediaPermanentReadErrors",
    "ltfs.mediaPermanentWriteErrors",
    "ltfs.mediaPreviousPermanentReadErrors",
    "ltfs.mediaPreviousPermanentWriteErrors",
)


def fail(message, code=1):
    print(message, file=sys.stderr)
    sys.exit(code)


def find_root(device):
    root = os.environ.get("FAKE_TAPE_LIBRARY")
    if not root and device:
        root = os.path.dirname(os.path.dirname(os.path.abspath(device)))
    if not root or not os.path.isfile(os.path.join(root, "library.json")):
        fail(f"{device}: No such device (no fake tape library: set FAKE_TAPE_LIBRARY or use a device under ROOT/dev)")
    return root


class Library:
    """library.json under an exclusive lock for the life of the command."""

    def __init__(self, device):
        self.root = find_root(device)
        self._lock = open(os.path.join(self.root, "library.lock"), "a")
        fcntl.flock(self._lock, fcntl.LOCK_EX)
        with open(os.path.join(self.root, "library.json")) as f:
            self.state = json.load(f)

    def save(self):
        path = os.path.join(self.root, "library.json")
        with open(path + ".tmp", "w") as f:
            json.dump(self.state, f, indent=2)
        os.replace(path + ".tmp", path)

    def path(self, *parts):
        return os.path.join(self.root, *parts)

    def changer_device(self):
        return self.path("dev", "changer")

    def drive_of(self, device):
        """Index of the drive whose device is `device`, or None."""
        wanted = os.path.abspath(device)
        for index, drive in enumerate(self.state["drives"]):
            if os.path.abspath(self.path(drive["device"])) == wanted:
                return index
        return None

    def device_of(self, drive):
        return self.path(self.state["drives"][drive]["device"])

    def tape_dir(self, barcode):
        return self.path("tapes", barcode)

    def tape(self, barcode):
        with open(os.path.join(self.tape_dir(barcode), "tape.json")) as f:
            return json.load(f)

    def save_tape(self, barcode, tape):
        with open(os.path.join(self.tape_dir(barcode), "tape.json"), "w") as f:
            json.dump(tape, f, indent=2)

    def write_device_block(self, drive):
        """The drive's device file shows the loaded cartridge's first block (empty when blank or none)."""
        barcode = self.state["drives"][drive]["tape"]
        block = b""
        if barcode:
            tape = self.tape(barcode)
            if tape["formatted"]:
                block = f"VOL1{tape['serial']:<6}".encode() + b" " * 27 + b"LTFS" + b" " * 43
        with open(self.device_of(drive), "wb") as f:
            f.write(block)


def is_mounted(device):
    """Whether an LTFS volume of `device` is mounted (source ltfs:DEVICE in /proc/mounts)."""
    prefix = f"ltfs:{device} "
    with open("/proc/mounts") as f:
        return any(line.startswith(prefix) for line in f)


def format_tape(library, barcode, serial):
    """Empties the cartridge and writes a new LTFS volume label (serial, new UUID, clean health)."""
    tape_dir = library.tape_dir(barcode)
    data = os.path.join(tape_dir, "data")
    for sub in ("data", "work"):
        path = os.path.join(tape_dir, sub)
        if os.path.isdir(path):
            for name in os.listdir(path):
                _remove(os.path.join(path, name))
        os.makedirs(path, exist_ok=True)
    tape = library.tape(barcode) if os.path.isfile(os.path.join(tape_dir, "tape.json")) else {"writeProtected": False}
    tape.update(formatted=True, serial=serial, uuid=str(uuid.uuid4()))
    library.save_tape(barcode, tape)
    os.setxattr(data, "user.ltfs.volumeSerial", serial.encode())
    os.setxattr(data, "user.ltfs.volumeUUID", tape["uuid"].encode())
    for name in HEALTH_ATTRIBUTES:
        os.setxattr(data, "user." + name, b"0")
    return tape


def _remove(path):
    if os.path.isdir(path) and not os.path.islink(path):
        for name in os.listdir(path):
            _remove(os.path.join(path, name))
        os.chmod(path, 0o700)
        os.rmdir(path)
    else:
        os.remove(path)
