#!/usr/bin/env node
// Stand-in for mongosh (runs and tests only), see tools.js.
require('./tools')('mongosh');
