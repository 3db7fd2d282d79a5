# Stand-in for reorder_conditions_map.py (fixer tool: 条件顺序重排); see stand_in.py.
import os, sys
sys.path.insert(0, os.path.join(os.path.dirname(os.path.abspath(__file__)), "."))
import stand_in
stand_in.run("reorder_conditions_map.py", "条件顺序重排")
