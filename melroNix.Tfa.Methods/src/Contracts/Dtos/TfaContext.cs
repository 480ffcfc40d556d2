namespace melroNix.Tfa.Methods.Contracts.Dtos
{
    /// <summary>
    /// What a method needs for one send or verify; each method reads only its own fields.
    /// </summary>
    public sealed class TfaContext
    {
        public string UserId { get; set; }
        public string Username { get; set; }
        public string DisplayName { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public string Phone { get; set; }
        public string Secret { get; set; }
        public string Code { get; set; }
        public string TransactionId { get; set; }
    }
}
