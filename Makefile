.PHONY: test example

SHIM := $(CURDIR)/build/ptyline.so

$(SHIM): stubs/ptyline.c
	mkdir -p build
	cc -shared -fPIC -o $@ $< -ldl

test: $(SHIM)
	LD_PRELOAD=$(SHIM) dotnet test tests

example: $(SHIM)
	LD_PRELOAD=$(SHIM) dotnet run --project example
