from setuptools import setup

setup(name="setuppy-sample", version="0.1.0", py_modules=[],
      install_requires=["gamma>=1.0"], extras_require={"dev": ["zeta"]})
