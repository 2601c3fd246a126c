/*
 * Edits the Customer it is given, in place. The constructor copies its fields into the text boxes,
 * and Save copies them back, trimmed, with blank optional fields stored as null, before handing
 * the customer to the repository. An argument or invalid-operation error from the repository is
 * shown and keeps the window open; success sets DialogResult, which closes it. Because the object
 * is changed before the save, a failed save still leaves the new values on it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using CydaRel.Core;

namespace CydaRel;

// One input form. Adding a customer is this with an empty Customer.
public partial class CustomerEditWindow : Window
{
    public CustomerEditWindow(Customer customer)
    {
        InitializeComponent();
        Customer = customer;
        NameBox.Text = customer.Name;
        PhoneBox.Text = customer.Phone ?? "";
        AddressBox.Text = customer.Address ?? "";
        NoteBox.Text = customer.Note ?? "";
        Loaded += (_, _) => NameBox.Focus();
    }

    public Customer Customer { get; }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Name is trimmed but never nulled, so an empty name reaches the repository as "".
        Customer.Name = NameBox.Text.Trim();
        Customer.Phone = Blank(PhoneBox.Text);
        Customer.Address = Blank(AddressBox.Text);
        Customer.Note = Blank(NoteBox.Text);
        try { App.Repository.SaveCustomer(Customer); }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            MessageBox.Show(this, ex.Message, Title);
            return;
        }
        DialogResult = true;
    }

    /// <summary>
    /// For example, "  abc " becomes "abc", and "   " becomes null.
    /// </summary>
    private static string? Blank(string? text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();
}
