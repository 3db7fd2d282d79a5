# Stand-in for 悬空读核对.py (fixer tool: 悬空读候选清单); see stand_in.py.
import os, sys
sys.path.insert(0, os.path.join(os.path.dirname(os.path.abspath(__file__)), "."))
import stand_in
stand_in.run("悬空读核对.py", "悬空读候选清单")
