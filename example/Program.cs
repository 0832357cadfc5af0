using CYVATRA.SendEmailApplication;

// The COM client's part: with no arguments it sends the fixed sample, with fourteen it sends them
// in ISendEmail's order.
ISendEmail mail = new SendEmail();
if (args.Length == 0)
{
    mail.CreateMail();
}
else
{
    mail.SendEmailMessage(args[0], args[1], args[2], args[3], args[4], int.Parse(args[5]), args[6], bool.Parse(args[7]), bool.Parse(args[8]), args[9], args[10], args[11], args[12], bool.Parse(args[13]));
}
