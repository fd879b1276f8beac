#!/bin/sh
# Stand-in for the Lineage II client (GamePath, system\l2.exe): lives L2_SECONDS seconds (5 unless told)
# and exits. Its modules are those of the sleep it becomes, found on PATH, and of any LD_PRELOAD.
exec sleep "${L2_SECONDS:-5}"
