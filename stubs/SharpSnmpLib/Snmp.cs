/*
 * Stand-in for Lextm.SharpSnmpLib (not served by any registry here): API SKELETON ONLY.
 * To be replaced by the real implementation (BER over UDP, v1/v2c/v3 USM).
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using Lextm.SharpSnmpLib.Messaging;
using Lextm.SharpSnmpLib.Security;

namespace Lextm.SharpSnmpLib
{
    public interface ISnmpData { }
    public enum VersionCode { V1 = 0, V2 = 1, V3 = 3 }
    public enum SnmpType { GetRequestPdu = 0xA0, GetNextRequestPdu = 0xA1, ResponsePdu = 0xA2, SetRequestPdu = 0xA3, GetBulkRequestPdu = 0xA5, ReportPdu = 0xA8 }
    public enum ErrorCode { NoError = 0, TooBig, NoSuchName, BadValue, ReadOnly, GenError }

    public class OctetString : ISnmpData
    {
        public OctetString(string text) { throw new NotImplementedException(); }
        public byte[] GetRaw() { throw new NotImplementedException(); }
        public PhysicalAddress ToPhysicalAddress() { throw new NotImplementedException(); }
    }
    public class ObjectIdentifier : ISnmpData
    {
        public ObjectIdentifier(string id) { throw new NotImplementedException(); }
    }
    public class Integer32 : ISnmpData
    {
        public int ToInt32() { throw new NotImplementedException(); }
        public ErrorCode ToErrorCode() { throw new NotImplementedException(); }
    }
    public class Variable
    {
        public Variable(ObjectIdentifier id) { Id = id; }
        public ObjectIdentifier Id { get; private set; }
        public ISnmpData Data { get; private set; }
    }
}

namespace Lextm.SharpSnmpLib.Messaging
{
    public enum WalkMode { Default, WithinSubtree }
    public class TimeoutException : Exception { }
    public interface ISnmpPdu { IList<Variable> Variables { get; } Integer32 ErrorStatus { get; } }
    public interface ISnmpMessage { ISnmpPdu Pdu(); }
    public class ReportMessage : ISnmpMessage { public ISnmpPdu Pdu() { throw new NotImplementedException(); } }
    public class Discovery { public ReportMessage GetResponse(int timeout, IPEndPoint receiver) { throw new NotImplementedException(); } }
    public class GetRequestMessage : ISnmpMessage
    {
        public GetRequestMessage(VersionCode version, int messageId, int requestId, OctetString userName, IList<Variable> variables, IPrivacyProvider privacy, int maxMessageSize, ISnmpMessage report) { }
        public ISnmpPdu Pdu() { throw new NotImplementedException(); }
        public ISnmpMessage GetResponse(int timeout, IPEndPoint receiver) { throw new NotImplementedException(); }
    }
    public class GetNextRequestMessage : ISnmpMessage
    {
        public GetNextRequestMessage(int requestId, VersionCode version, OctetString community, IList<Variable> variables) { }
        public GetNextRequestMessage(VersionCode version, int messageId, int requestId, OctetString userName, IList<Variable> variables, IPrivacyProvider privacy, int maxMessageSize, ISnmpMessage report) { }
        public ISnmpPdu Pdu() { throw new NotImplementedException(); }
        public ISnmpMessage GetResponse(int timeout, IPEndPoint receiver) { throw new NotImplementedException(); }
    }
    public static class Messenger
    {
        public static int NextMessageId { get { throw new NotImplementedException(); } }
        public static int NextRequestId { get { throw new NotImplementedException(); } }
        public static int MaxMessageSize { get { return 65507; } }
        public static IList<Variable> Get(VersionCode version, IPEndPoint endpoint, OctetString community, IList<Variable> variables, int timeout) { throw new NotImplementedException(); }
        public static int Walk(VersionCode version, IPEndPoint endpoint, OctetString community, ObjectIdentifier table, IList<Variable> list, int timeout, WalkMode mode) { throw new NotImplementedException(); }
        public static int BulkWalk(VersionCode version, IPEndPoint endpoint, OctetString community, ObjectIdentifier table, IList<Variable> list, int timeout, int maxRepetitions, WalkMode mode, IPrivacyProvider privacy, ISnmpMessage report) { throw new NotImplementedException(); }
        public static Discovery GetNextDiscovery(SnmpType type) { throw new NotImplementedException(); }
    }
}

namespace Lextm.SharpSnmpLib.Security
{
    public interface IAuthenticationProvider { }
    public interface IPrivacyProvider { }
    public sealed class DefaultAuthenticationProvider : IAuthenticationProvider { public static readonly DefaultAuthenticationProvider Instance = new DefaultAuthenticationProvider(); }
    public class MD5AuthenticationProvider : IAuthenticationProvider { public MD5AuthenticationProvider(OctetString phrase) { } }
    public class SHA1AuthenticationProvider : IAuthenticationProvider { public SHA1AuthenticationProvider(OctetString phrase) { } }
    public class DefaultPrivacyProvider : IPrivacyProvider { public DefaultPrivacyProvider(IAuthenticationProvider auth) { } }
    public class DESPrivacyProvider : IPrivacyProvider { public DESPrivacyProvider(OctetString phrase, IAuthenticationProvider auth) { } }
}
