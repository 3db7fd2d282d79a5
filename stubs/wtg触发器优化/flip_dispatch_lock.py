# Stand-in for flip_dispatch_lock.py (fixer tool: 无视条件 → 检查条件); see stand_in.py.
import os, sys
sys.path.insert(0, os.path.join(os.path.dirname(os.path.abspath(__file__)), "."))
import stand_in
stand_in.run("flip_dispatch_lock.py", "无视条件 → 检查条件")
