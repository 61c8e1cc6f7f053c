#!/bin/sh
echo "installing $0 with: $*"
