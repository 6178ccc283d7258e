namespace Trail.Engine.People;

/// <summary>Whether a contact is a person or a company (an organisation, a business).</summary>
public enum ContactKind
{
    Person,
    Company,
    Organization = Company,
    Business = Company,
}
