# Stand-in for 补坐标修正_包.py (fixer tool: 坐标夹范围); see stand_in.py.
import os, sys
sys.path.insert(0, os.path.join(os.path.dirname(os.path.abspath(__file__)), "..", "wtg触发器优化"))
import stand_in
stand_in.run("补坐标修正_包.py", "坐标夹范围")
