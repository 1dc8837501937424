#!/usr/bin/env bash
# Installs what the build, the tests and the start need: Debian's Mono (with System.Web and
# Novell.Directory.Ldap), mono's FastCGI server, nginx and Samba's AD DC.
set -euo pipefail
packages="mono-complete mono-fastcgi-server4 nginx-light samba samba-ad-dc samba-ad-provision"
if ! dpkg -s $packages >/dev/null 2>&1; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $packages >/dev/null
fi
