# Stand-in for apply_guard.py (fixer tool: 保护补丁 ACD / ACDL：给 UI 回调加重入守卫); see stand_in.py.
import os, sys
sys.path.insert(0, os.path.join(os.path.dirname(os.path.abspath(__file__)), ".."))
import stand_in
stand_in.run("apply_guard.py", "保护补丁 ACD / ACDL：给 UI 回调加重入守卫")
