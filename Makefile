AliciaUnleashed.exe: src/AliciaUnleashed/*.cs
	mcs -out:$@ -pkg:dotnet -r:System.Web.Extensions,System.Runtime.Serialization $^
