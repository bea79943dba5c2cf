# make test: builds the stand-ins, the program and the tests, and runs the tests under Xvfb with
# the stand-ins loaded (kernel32's through LD_PRELOAD, since Mono looks for kernel32.dll's calls
# in its own process).
STUBS = $(CURDIR)/stubs/bin

test:
	$(MAKE) -C stubs
	dotnet build tests/Tests.csproj
	LD_LIBRARY_PATH=$(STUBS) LD_PRELOAD=$(STUBS)/libkernel32.so xvfb-run -a dotnet test tests/Tests.csproj --no-build

.PHONY: test
