# Stand-in for the TORBETEC engine's entry point (the real engine is not in this repository).
from .core import main

main()
