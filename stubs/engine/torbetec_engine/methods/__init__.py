"""Stand-in engine methods, one module per app area; importing this package imports every
module in this folder, and each registers its handlers with @method / @job from core.py."""

import importlib
import pkgutil

for _module in pkgutil.iter_modules(__path__):
    importlib.import_module("%s.%s" % (__name__, _module.name))
