STAND-IN placeholder for a YQArch resource file (not a real drawing or slide).
