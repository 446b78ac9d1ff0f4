// Stand-in for the vtracer command line program: reads --input, traces its colour regions into
// SVG paths with @neplex/vectorizer (the VTracer library for Node) and writes --output.
'use strict';
const fs = require('fs');
const { vectorizeSync, ColorMode, Hierarchical, PathSimplifyMode } = require('@neplex/vectorizer');

const args = {};
const argv = process.argv.slice(2);
for (let i = 0; i < argv.length; i += 2) args[argv[i].replace(/^--/, '')] = argv[i + 1];
if (!args.input || !args.output) {
  process.stderr.write('usage: vtracer --input <image> --output <svg> [--colormode color|bw] [--hierarchical stacked|cutout] [--mode spline|polygon|none] [--filter_speckle n] [--color_precision n] [--gradient_step n] [--path_precision n]\n');
  process.exit(2);
}
const num = (key, fallback) => (args[key] === undefined ? fallback : Number(args[key]));
const modes = { spline: PathSimplifyMode.Spline, polygon: PathSimplifyMode.Polygon, none: PathSimplifyMode.None, pixel: PathSimplifyMode.None };
try {
  const svg = vectorizeSync(fs.readFileSync(args.input), {
    colorMode: args.colormode === 'bw' ? ColorMode.Binary : ColorMode.Color,
    hierarchical: args.hierarchical === 'cutout' ? Hierarchical.Cutout : Hierarchical.Stacked,
    mode: modes[args.mode] ?? PathSimplifyMode.Spline,
    filterSpeckle: num('filter_speckle', 4),
    colorPrecision: num('color_precision', 6),
    layerDifference: num('gradient_step', 16),
    cornerThreshold: 60,
    lengthThreshold: 4,
    spliceThreshold: 45,
    maxIterations: 10,
    pathPrecision: num('path_precision', 3),
  });
  fs.writeFileSync(args.output, svg);
} catch (e) {
  process.stderr.write(String(e && e.message || e) + '\n');
  process.exit(1);
}
