"""Stand-in for the map-rewriting fixer tools that the optimizer runs (another program, not in this project).

Each tool file beside this one imports it: it prints which tool was asked to do what on which map,
checks that the map it was given exists, leaves the map unchanged and exits 0 (1 if the map is missing).
"""
import os
import sys


def run(tool, what):
    args = sys.argv[1:]
    print("[%s 替身] %s" % (tool, what))
    print("参数: " + " ".join(args))
    target = args[-1] if args else ""
    if not os.path.isfile(target):
        print("地图不存在: " + target)
        sys.exit(1)
    print("地图: %s（%d 字节，替身不改动）" % (target, os.path.getsize(target)))
    sys.exit(0)
