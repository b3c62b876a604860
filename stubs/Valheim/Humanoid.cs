// Stand-in for Valheim (assembly_valheim): Humanoid, the character that uses items and interacts.
public class Humanoid : Character
{
}
