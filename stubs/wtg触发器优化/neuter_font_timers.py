# Stand-in for neuter_font_timers.py (fixer tool: 飘字 / 文字类（登记位）); see stand_in.py.
import os, sys
sys.path.insert(0, os.path.join(os.path.dirname(os.path.abspath(__file__)), "."))
import stand_in
stand_in.run("neuter_font_timers.py", "飘字 / 文字类（登记位）")
