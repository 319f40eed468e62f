# Builds the native stand-ins under stubs/ and the whole solution; `make test` runs every test
# (under an X display: xvfb-run -a make test).
STUBS = stubs/kernel32/libkernel32.so stubs/serial/libptyioctl.so

all: $(STUBS)
	dotnet build SystemsAndNetworking.sln

stubs/kernel32/libkernel32.so: stubs/kernel32/kernel32.c
	gcc -Wall -O2 -shared -fPIC -o $@ $<

stubs/serial/libptyioctl.so: stubs/serial/ptyioctl.c
	gcc -Wall -O2 -shared -fPIC -o $@ $< -ldl

test: all
	dotnet test Tests.Net10 --no-build
	LD_PRELOAD=$(CURDIR)/stubs/serial/libptyioctl.so MONO_IOMAP=all dotnet test Tests.Net48 --no-build

.PHONY: all test
