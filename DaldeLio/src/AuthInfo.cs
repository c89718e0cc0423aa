namespace DaldeLio;

// 傳入式發布者的公開簽名主張。
public sealed record AuthInfo(string Issuer, string Jti, string Digest, long Expires);
