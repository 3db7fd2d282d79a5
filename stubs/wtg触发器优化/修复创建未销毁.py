# Stand-in for 修复创建未销毁.py (fixer tool: 创建未销毁 → 补销毁); see stand_in.py.
import os, sys
sys.path.insert(0, os.path.join(os.path.dirname(os.path.abspath(__file__)), "."))
import stand_in
stand_in.run("修复创建未销毁.py", "创建未销毁 → 补销毁")
