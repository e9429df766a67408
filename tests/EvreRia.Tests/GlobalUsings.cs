global using BRATEVIA.Manifest;
global using BRATEVIA.Manifest.Tests;
