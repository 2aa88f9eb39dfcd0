namespace PiiGateway;

using System.Collections.Generic;

// Kept as data rather than code because what qualifies as "a column of names" is a fact about a
// language and a profession, not a fact about .NET, and would otherwise end up scattered as string
// literals through the parser where nobody sees them together.
internal static class Headers
{
    // Field → the header spellings that name it. A header that names none of the four fields is skipped.
    internal static readonly IReadOnlyDictionary<string, string[]> Table =
        new Dictionary<string, string[]>
        {
            ["people"] = new[]
                {
                    "people", "person", "name", "full name", "fullname", "first name", "last name", "surname", "contact",
                    "osoba", "osoby", "imie", "nazwisko", "imie i nazwisko", "kontakt",
                    "vorname", "nachname", "kontakt",
                    "personne", "nom", "prenom", "contact",
                    "persona", "nombre", "apellido", "contacto",
                    "nome", "cognome", "contatto", "pessoa", "sobrenome", "apelido", "contacto", "contato",
                    "persoon", "naam", "achternaam", "contactpersoon",
                    "jmeno", "prijmeni", "kontakt", "meno", "priezvisko",
                    "szemely", "nev", "vezeteknev", "keresztnev", "kapcsolat",
                    "persoana", "nume", "prenume", "contact",
                    "лице", "име", "фамилия", "контакт",
                    "особа", "прізвище", "ім'я",
                    "презиме",
                    "ονομα", "όνομα", "επωνυμο", "επώνυμο", "επαφη", "επαφή",
                    "namn", "efternamn", "fornamn", "navn", "etternavn", "fornavn", "kontakt",
                    "nimi", "sukunimi", "etunimi", "yhteyshenkilo",
                    "nimi", "perekonnanimi", "eesnimi",
                    "vards", "uzvards", "vardas", "pavarde",
                    "ime", "prezime", "priimek",
                    "emri", "mbiemri", "isem", "kunja",
                    "ad", "soyad", "isim",
                    "nafn", "eftirnafn",
                    "ainm", "sloinne",
                },
            ["organizations"] = new[]
                {
                    "organization", "organisation", "company", "org", "firm", "account", "employer",
                    "firma", "organizacja", "spolka", "klient", "kontrahent",
                    "unternehmen", "gesellschaft", "kunde",
                    "entreprise", "societe", "client",
                    "empresa", "organizacion", "cliente",
                    "sociedade", "azienda", "societa", "cliente",
                    "bedrijf", "organisatie", "klant",
                    "spolecnost", "organizace", "zakaznik",
                    "spolocnost", "zakaznik",
                    "ceg", "szervezet", "ugyfel",
                    "companie", "organizatie", "client",
                    "фирма", "компания", "организация", "клиент",
                    "компанія", "організація",
                    "предузеће",
                    "εταιρεια", "εταιρεία", "οργανισμος", "οργανισμός", "πελατης", "πελάτης",
                    "foretag", "bolag", "selskap", "virksomhed", "yritys", "asiakas", "kund", "kunde",
                    "ettevote", "organisatsioon", "uznemums", "imone", "klientas",
                    "tvrtka", "podjetje", "kompani", "kumpanija", "sirket", "firma", "musteri",
                    "fyrirtaeki", "cuideachta",
                },
            ["value"] = new[]
                {
                    "value", "wartosc", "wert", "valeur", "valor", "valore", "waarde", "hodnota", "ertek",
                    "varde", "arvo", "vertibas", "verte", "стойност", "значення", "τιμη", "deger",
                },
            ["label"] = new[]
                {
                    "label", "etykieta", "typ", "type", "bezeichnung", "etiquette", "etiqueta", "etichetta",
                    "stitek", "cimke", "eticheta", "етикет", "мітка", "ετικετα", "etiket", "kategoria",
                    "category", "kategorie",
                },
        };
}
