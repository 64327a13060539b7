#!/bin/sh
# Stub for the .example update and supporters servers (HttpUpdateService, HttpSupporterService): serves
# latest.json (update manifest) and supporters.json from this folder on http://127.0.0.1:8765/ only.
# Point the program at it through the services' URL parameters, e.g.
#   new HttpSupporterService(supportersUrl: "http://127.0.0.1:8765/supporters.json")
#   updateService.CheckForUpdatesAsync(version, "http://127.0.0.1:8765/latest.json")
cd "$(dirname "$0")" && exec python3 -m http.server "${1:-8765}" --bind 127.0.0.1
