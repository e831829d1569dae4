.PHONY: test

test:
	dotnet test tests
