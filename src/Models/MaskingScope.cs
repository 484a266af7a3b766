namespace StingrayDbMasking.Models;

/// <summary>AllExcept masks every user but the profile's users; OnlyListed masks the profile's users alone.</summary>
public enum MaskingScope { AllExcept, OnlyListed }
