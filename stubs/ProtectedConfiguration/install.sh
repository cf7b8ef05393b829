#!/bin/sh
# Mono install step (run by the build on Linux, as root; safe to run again): registers the stand-in
# DpapiProtectedConfigurationProvider (ProtectedConfiguration.dll, beside the programs) under the name
# "DataProtectionConfigurationProvider" in Mono's machine.config, in place of Mono's unimplemented provider.
set -e
machine_config="${MONO_CFG_DIR:-/etc}/mono/4.5/machine.config"
stand_in='type="ProtectedConfiguration.DpapiProtectedConfigurationProvider, ProtectedConfiguration"'
grep -q "$stand_in" "$machine_config" && exit 0
sed -i "s/type=\"System\.Configuration\.DpapiProtectedConfigurationProvider, System\.Configuration, [^\"]*\"/$stand_in/" "$machine_config"
grep -q "$stand_in" "$machine_config"
